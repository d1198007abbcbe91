// Stand-in for the BepInEx loader: the log hub that hands every source's lines to every listener.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BepInEx.Logging
{
    public static class Logger
    {
        private static readonly SourceList sources = new SourceList();
        private static readonly ListenerList listeners = new ListenerList();
        // the loader's own lines
        private static readonly ManualLogSource own = CreateLogSource("BepInEx");

        public static ICollection<ILogListener> Listeners => listeners;

        public static ICollection<ILogSource> Sources => sources;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Log(LogLevel level, object data) => own.Log(level, data);

        private static void Dispatch(object sender, LogEventArgs e)
        {
            foreach (ILogListener l in listeners.Now) l.LogEvent(sender, e);
        }

        // Lines may come from any thread; each is handed to the listeners present when it was written.
        private sealed class ListenerList : Collection<ILogListener>
        {
            private readonly object sync = new object();
            internal volatile ILogListener[] Now = new ILogListener[0];

            protected override void InsertItem(int index, ILogListener item)
            {
                lock (sync) { base.InsertItem(index, item); Now = new List<ILogListener>(this).ToArray(); }
            }

            protected override void SetItem(int index, ILogListener item)
            {
                lock (sync) { base.SetItem(index, item); Now = new List<ILogListener>(this).ToArray(); }
            }

            protected override void RemoveItem(int index)
            {
                lock (sync) { base.RemoveItem(index); Now = new List<ILogListener>(this).ToArray(); }
            }

            protected override void ClearItems()
            {
                lock (sync) { base.ClearItems(); Now = new ILogListener[0]; }
            }
        }

        private sealed class SourceList : Collection<ILogSource>
        {
            private readonly object sync = new object();

            protected override void InsertItem(int index, ILogSource item)
            {
                lock (sync)
                {
                    if (item == null) throw new ArgumentNullException(nameof(item));
                    base.InsertItem(index, item);
                    item.LogEvent += Dispatch;
                }
            }

            protected override void SetItem(int index, ILogSource item)
            {
                lock (sync)
                {
                    this[index].LogEvent -= Dispatch;
                    base.SetItem(index, item);
                    item.LogEvent += Dispatch;
                }
            }

            protected override void RemoveItem(int index)
            {
                lock (sync)
                {
                    this[index].LogEvent -= Dispatch;
                    base.RemoveItem(index);
                }
            }

            protected override void ClearItems()
            {
                lock (sync)
                {
                    foreach (ILogSource s in this) s.LogEvent -= Dispatch;
                    base.ClearItems();
                }
            }
        }
    }
}
