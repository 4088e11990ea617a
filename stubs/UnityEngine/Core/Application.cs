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

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for each Debug.Log* call (the mod loader listens here).</summary>
        public static event LogCallback logMessageReceived;

        /// <summary>Raised for each Debug.Log* call, from any thread.</summary>
        public static event LogCallback logMessageReceivedThreaded;

        /// <summary>True for a headless (dedicated server) process. The host sets it before loading plugins.</summary>
        public static bool isBatchMode { get; set; }

        public static string version { get; set; } = "0.0.0";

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
        public static void Log(object message) => Application.Dispatch(Text(message), "", LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogError(object message) => Application.Dispatch(Text(message), "", LogType.Error);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
            => Application.Dispatch(exception == null ? "null" : exception.GetType().FullName + ": " + exception.Message,
                exception?.StackTrace ?? "", LogType.Exception);

        static string Text(object message) => message == null ? "Null" : message.ToString();
    }

    public static partial class SystemInfo
    {
        /// <summary>The graphics device; a headless process has <see cref="Rendering.GraphicsDeviceType.Null"/>. Set by the host.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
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
