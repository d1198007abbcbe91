// Stand-in for the BepInEx loader: one log line as handed to the listeners.
using System;

namespace BepInEx.Logging
{
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        // e.g. "[Info   :Source Name] text"
        public override string ToString() => "[" + Level.ToString().PadRight(7) + ":" + Source?.SourceName + "] " + Data;
    }
}
