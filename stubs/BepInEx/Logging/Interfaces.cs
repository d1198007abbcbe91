// Stand-in for the BepInEx loader: what writes log lines and what receives them.
using System;

namespace BepInEx.Logging
{
    public interface ILogSource : IDisposable
    {
        string SourceName { get; }

        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }
}
