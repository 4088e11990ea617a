// Stand-in for UnityEngine.Debug, Application, SystemInfo and Rendering.GraphicsDeviceType (Unity engine core): logs go to Application.logMessageReceived (or standard error when nobody listens); batch mode and the graphics device are set by the host.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        LinuxServer = 43,
        WindowsServer = 44,
        OSXServer = 45
    }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7,
        Danish = 8, Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15,
        Greek = 16, Hebrew = 17, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23,
        Latvian = 24, Lithuanian = 25, Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30,
        SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34, Swedish = 35, Thai = 36, Turkish = 37,
        Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42, Hungarian = 18
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for each Debug.Log* call (the mod loader listens here).</summary>
        public static event LogCallback logMessageReceived;

        /// <summary>Raised for each Debug.Log* call, from any thread.</summary>
        public static event LogCallback logMessageReceivedThreaded;

        public static event Action quitting;

        public static event Action<bool> focusChanged;

        /// <summary>True for a headless (dedicated server) process. The host sets it before loading plugins.</summary>
        public static bool isBatchMode { get; set; }

        public static bool isPlaying { get; set; } = true;

        public static bool isEditor => false;

        public static bool isFocused { get; set; } = true;

        public static bool runInBackground { get; set; }

        public static string version { get; set; } = "0.0.0";

        public static string unityVersion { get; set; } = "2022.3.62f1";

        public static string productName { get; set; } = "Valheim";

        public static string companyName { get; set; } = "IronGate";

        public static string identifier { get; set; } = "";

        public static RuntimePlatform platform { get; set; } = OperatingSystem.IsWindows()
            ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;

        public static int targetFrameRate { get; set; } = -1;

        public static string dataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "valheim_Data");

        public static string persistentDataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "persistent");

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static string temporaryCachePath { get; set; } = Path.Combine(Path.GetTempPath(), "valheim");

        /// <summary>True once Quit has been called.</summary>
        public static bool QuitRequested { get; private set; }

        public static int QuitExitCode { get; private set; }

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (QuitRequested)
                return;
            QuitRequested = true;
            QuitExitCode = exitCode;
            quitting?.Invoke();
        }

        public static void OpenURL(string url) { }

        internal static void SetFocus(bool focus)
        {
            if (isFocused == focus)
                return;
            isFocused = focus;
            focusChanged?.Invoke(focus);
        }

        internal static void Dispatch(string condition, string stackTrace, LogType type)
        {
            LogCallback main = logMessageReceived;
            LogCallback threaded = logMessageReceivedThreaded;
            if (main == null && threaded == null)
            {
                Console.Error.WriteLine("[Unity " + type + "] " + condition);
                return;
            }
            main?.Invoke(condition, stackTrace, type);
            threaded?.Invoke(condition, stackTrace, type);
        }
    }

    public static partial class Debug
    {
        public static bool isDebugBuild => false;

        public static void Log(object message) => Application.Dispatch(Text(message), "", LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Application.Dispatch(Text(message), "", LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Application.Dispatch(Text(message), "", LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
            => Application.Dispatch(exception == null ? "null" : exception.GetType().FullName + ": " + exception.Message,
                exception?.StackTrace ?? "", LogType.Exception);
        public static void LogAssertion(object message) => Application.Dispatch(Text(message), "", LogType.Assert);
        public static void Assert(bool condition) { if (!condition) LogAssertion("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogAssertion(message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }

        static string Text(object message) => message == null ? "Null" : message.ToString();
    }

    public static partial class SystemInfo
    {
        /// <summary>The graphics device; a headless process has <see cref="Rendering.GraphicsDeviceType.Null"/>. Set by the host.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;

        public static string deviceUniqueIdentifier { get; set; } = "stand-in-device";

        public static string operatingSystem => Environment.OSVersion.ToString();

        public static int processorCount => Environment.ProcessorCount;

        public static int systemMemorySize => 16384;

        public static string deviceName => Environment.MachineName;

        public static string graphicsDeviceName => graphicsDeviceType == Rendering.GraphicsDeviceType.Null ? "Null Device" : "Stand-in Device";
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGL2 = 0,
        Direct3D9 = 1,
        Direct3D11 = 2,
        PlayStation3 = 3,
        Null = 4,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }
}
