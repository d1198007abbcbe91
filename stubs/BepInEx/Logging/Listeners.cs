// Stand-in for the BepInEx loader: the console listener and the disk listener (LogOutput.log).
using System;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());

        public void Dispose() { }
    }

    public class DiskLogListener : ILogListener
    {
        private readonly object sync = new object();

        public DiskLogListener(string localPath)
        {
            FilePath = Path.GetFullPath(localPath);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            LogWriter = new StreamWriter(new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
        }

        public string FilePath { get; }

        public TextWriter LogWriter { get; private set; }

        /// <summary>
        /// Writes every event at every level, while the BepInEx disk listener first drops events
        /// outside its displayed log levels.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (sync) LogWriter?.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
            lock (sync)
            {
                LogWriter?.Dispose();
                LogWriter = null;
            }
        }
    }
}
