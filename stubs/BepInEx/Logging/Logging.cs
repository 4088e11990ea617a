// Stand-in for BepInEx.Logging (BepInEx mod loader): log sources reach every registered listener; a console listener writes "[Level:Source] message" to standard output; a disk listener appends them to a log file (BepInEx/LogOutput.log); Unity's Debug log arrives as the "Unity Log" source.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public partial class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; protected set; }

        public LogLevel Level { get; protected set; }

        public ILogSource Source { get; protected set; }

        /// <summary>"[Level:Source] message".</summary>
        public override string ToString() => "[" + Level + ":" + (Source?.SourceName ?? "") + "] " + Data;
    }

    public partial interface ILogSource : IDisposable
    {
        string SourceName { get; }

        event EventHandler<LogEventArgs> LogEvent;
    }

    public partial interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public partial class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        /// <summary>
        /// BepInEx's ManualLogSource also has LogFatal and LogMessage shortcuts; this stub has
        /// neither, so those levels go only through Log.
        /// </summary>
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose() => Logger.Sources.Remove(this);
    }

    /// <summary>Forwards Unity's Debug log (Application.logMessageReceived) as a log source.</summary>
    public partial class UnityLogSource : ILogSource
    {
        public UnityLogSource()
        {
            UnityEngine.Application.logMessageReceived += OnUnityLog;
        }

        public string SourceName => "Unity Log";

        public event EventHandler<LogEventArgs> LogEvent;

        void OnUnityLog(string condition, string stackTrace, UnityEngine.LogType type)
        {
            LogLevel level = type switch
            {
                UnityEngine.LogType.Error or UnityEngine.LogType.Assert or UnityEngine.LogType.Exception => LogLevel.Error,
                UnityEngine.LogType.Warning => LogLevel.Warning,
                _ => LogLevel.Info,
            };
            string text = type == UnityEngine.LogType.Exception && !string.IsNullOrEmpty(stackTrace)
                ? condition + Environment.NewLine + stackTrace
                : condition;
            LogEvent?.Invoke(this, new LogEventArgs(text, level, this));
        }

        public void Dispose() => UnityEngine.Application.logMessageReceived -= OnUnityLog;
    }

    /// <summary>
    /// The log hub: every source in <see cref="Sources"/> is heard, and each of its events is handed to every listener in
    /// <see cref="Listeners"/> (in order). A listener that throws does not stop the others.
    /// </summary>
    public static partial class Logger
    {
        static readonly LogListenerCollection listeners = new LogListenerCollection();
        static readonly LogSourceCollection sources = new LogSourceCollection();
        static readonly ManualLogSource internalSource;

        static Logger()
        {
            internalSource = new ManualLogSource("BepInEx");
            sources.Add(internalSource);
            sources.Add(new UnityLogSource());
        }

        public static ICollection<ILogListener> Listeners => listeners;

        public static ICollection<ILogSource> Sources => sources;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Log(LogLevel level, object data) => internalSource.Log(level, data);

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            ILogListener[] current = listeners.ToArray();
            foreach (ILogListener listener in current)
            {
                try
                {
                    listener.LogEvent(sender, args);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[Error:BepInEx] A log listener failed: " + e);
                }
            }
        }

        sealed class LogListenerCollection : List<ILogListener>, ICollection<ILogListener>
        {
        }

        sealed class LogSourceCollection : Collection<ILogSource>
        {
            protected override void InsertItem(int index, ILogSource item)
            {
                if (item == null)
                    throw new ArgumentNullException(nameof(item));
                if (Contains(item))
                    return;
                item.LogEvent += Dispatch;
                base.InsertItem(index, item);
            }

            protected override void SetItem(int index, ILogSource item)
            {
                this[index].LogEvent -= Dispatch;
                item.LogEvent += Dispatch;
                base.SetItem(index, item);
            }

            protected override void RemoveItem(int index)
            {
                this[index].LogEvent -= Dispatch;
                base.RemoveItem(index);
            }

            protected override void ClearItems()
            {
                foreach (ILogSource source in this)
                    source.LogEvent -= Dispatch;
                base.ClearItems();
            }
        }
    }

    /// <summary>Writes each log event as "[Level:Source] message" to standard output (errors and fatals too).</summary>
    public partial class ConsoleLogListener : ILogListener
    {
        public ConsoleLogListener() : this(LogLevel.All) { }

        public ConsoleLogListener(LogLevel displayedLevels)
        {
            DisplayedLevels = displayedLevels;
        }

        /// <summary>The levels written; others are dropped.</summary>
        public LogLevel DisplayedLevels { get; set; }

        /// <summary>Where lines go; standard output unless set.</summary>
        public TextWriter Writer { get; set; }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLevels) == 0)
                return;
            TextWriter writer = Writer ?? Console.Out;
            lock (writer)
            {
                writer.WriteLine(eventArgs.ToString());
                writer.Flush();
            }
        }

        public void Dispose() { }
    }

    /// <summary>Appends each log event as a line to a log file (LogOutput.log beside the BepInEx folder by default).</summary>
    public partial class DiskLogListener : ILogListener
    {
        readonly object gate = new object();

        public DiskLogListener(string localPath, LogLevel displayedLogLevel = LogLevel.Info, bool appendLog = false, bool delayedFlushing = true, int fileLimit = 5)
        {
            DisplayedLogLevel = displayedLogLevel;
            string path = Path.IsPathRooted(localPath) ? localPath : Path.Combine(Paths.BepInExRootPath, localPath);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            FileFullPath = Path.GetFullPath(path);
            // The stub ignores delayedFlushing and fileLimit. AutoFlush writes each line through
            // at once, and a file that cannot be opened makes the constructor throw. BepInEx
            // instead flushes on a two-second timer when delayedFlushing is set, and on a locked
            // file it tries LogOutput.log.1 and further numbered names, up to fileLimit attempts.
            LogWriter = new StreamWriter(new FileStream(FileFullPath, appendLog ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read), new UTF8Encoding(false))
            {
                AutoFlush = true
            };
        }

        public LogLevel DisplayedLogLevel { get; set; }

        public string FileFullPath { get; }

        public TextWriter LogWriter { get; protected set; }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // A single level means "this level and everything more severe"; a set of flags means exactly those.
            LogLevel shown = DisplayedLogLevel;
            // BepInEx masks DisplayedLogLevel only as flags. Here a lone flag such as Warning (4)
            // passes every level with a lower value, so Fatal (1), Error (2) and Warning are
            // written and Info (16) or Debug (32) is dropped. The power-of-two test x & (x - 1) ==
            // 0 is what tells a lone flag from a set.
            bool single = shown != 0 && (shown & (shown - 1)) == 0;
            if (single ? eventArgs.Level > shown : (eventArgs.Level & shown) == 0)
                return;
            lock (gate)
                LogWriter?.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
            lock (gate)
            {
                LogWriter?.Flush();
                LogWriter?.Dispose();
                LogWriter = null;
            }
        }
    }
}
