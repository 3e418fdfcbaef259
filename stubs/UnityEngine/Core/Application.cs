// Stand-in for Unity's UnityEngine.Application (engine not available here).
using System;
using UnityEngine.StandIn;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13,
        LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20, PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32
    }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        internal static string dataFolder = Path.Combine(Path.GetTempPath(), "standin-player");
        static readonly Dictionary<LogType, StackTraceLogType> stackTraceTypes = new Dictionary<LogType, StackTraceLogType>();
        internal static readonly List<string> openedUrls = new List<string>();

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action<bool> focusChanged;
        public static event Action quitting;
        public static event Action<string> deepLinkActivated;

        public static string version => Host.Version;
        public static string absoluteURL { get; internal set; } = "";
        public static string persistentDataPath => Dir("persistent");
        public static string streamingAssetsPath => Dir("StreamingAssets");
        public static string temporaryCachePath => Dir("cache");
        public static string dataPath => Dir("Data");
        static string Dir(string sub) { var d = Path.Combine(dataFolder, sub); Directory.CreateDirectory(d); return d; }

        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isMobilePlatform => false;
        public static NetworkReachability internetReachability => Host.InternetReachability;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;

        /// <summary>
        /// Only records the URL and writes it to the log; Unity hands the URL to the operating
        /// system to open it.
        /// </summary>
        public static void OpenURL(string url) { openedUrls.Add(url); Debug.Log("OpenURL: " + url); }
        public static void Quit() => Engine.Quit();
        /// <summary>
        /// The exit code is ignored, and this ends the same way as Quit(); in a standalone Unity
        /// player the code becomes the exit code of the process.
        /// </summary>
        public static void Quit(int exitCode) => Engine.Quit();
        /// <summary>
        /// This quits the same way as Quit(); Unity's Unload unloads the player runtime but leaves
        /// the hosting process running.
        /// </summary>
        public static void Unload() => Engine.Quit();
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => stackTraceTypes[logType] = stackTraceType;
        public static StackTraceLogType GetStackTraceLogType(LogType logType) => stackTraceTypes.TryGetValue(logType, out var t) ? t : StackTraceLogType.ScriptOnly;

        internal static bool HasLogHandlers => logMessageReceived != null || logMessageReceivedThreaded != null;
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            var h = logMessageReceived;
            if (h == null) return;
            if (Engine.context.thread == null || System.Threading.Thread.CurrentThread == Engine.context.thread) h(condition, stackTrace, type);
            else Engine.context.Post(_ => h(condition, stackTrace, type), null);
        }
        internal static void RaiseFocus(bool focus) { focusChanged?.Invoke(focus); }
        internal static void RaiseQuitting() { try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }
        internal static void RaiseDeepLink(string url) { absoluteURL = url; deepLinkActivated?.Invoke(url); }

        internal static void Reset(string folder)
        {
            dataFolder = Path.GetFullPath(folder);
            Directory.CreateDirectory(dataFolder);
            logMessageReceived = null; logMessageReceivedThreaded = null; focusChanged = null; quitting = null; deepLinkActivated = null;
            absoluteURL = ""; targetFrameRate = -1; openedUrls.Clear(); stackTraceTypes.Clear();
        }
    }
}
