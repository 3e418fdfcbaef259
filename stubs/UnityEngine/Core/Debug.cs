// Stand-in for Unity's UnityEngine.Debug (engine not available here).
using System;
using UnityEngine.StandIn;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// This stub always returns true. In Unity, it is true only in the editor and in
        /// development builds.
        /// </summary>
        public static bool isDebugBuild => true;
        public static bool developerConsoleVisible { get; set; }

        /// <summary>
        /// The context argument is ignored in this stub. Unity uses it to link the message to that
        /// object in the editor console.
        /// </summary>
        static void Write(LogType type, object message, Object context)
        {
            string text = message == null ? "Null" : message.ToString();
            var mode = Application.GetStackTraceLogType(type);
            string trace = mode == StackTraceLogType.None || !Application.HasLogHandlers ? "" : new StackTrace(2, false).ToString();
            var w = Host.LogWriter;
            if (w != null)
                lock (w) w.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
            Application.RaiseLog(text, trace, type);
        }

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args), context);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            var w = Host.LogWriter;
            if (w != null) lock (w) w.WriteLine("[Exception] " + exception);
            Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) Write(LogType.Assert, message, context); }
        /// <summary>
        /// The DrawLine, DrawRay and Break methods do nothing in this stub. In Unity, the draw
        /// methods show lines in the Scene view and Break pauses the editor.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
    }
}
