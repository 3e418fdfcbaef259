using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Debug logging that compiles to <b>nothing</b> unless the <c>TELDEZO_VERBOSE</c> scripting define
/// symbol is set (see Project Settings → Player). Release builds therefore never pay the
/// string-building cost nor the UnityEngine.Debug overhead for the high-volume trace lines we used
/// to emit. Use plain <c>Debug.LogError</c>/<c>Debug.LogWarning</c> for errors/warnings that should
/// always be visible in the field.
/// </summary>
public static class VerboseLog
{
    /// <summary>
    /// When TELDEZO_VERBOSE is undefined, calls are removed together with their argument
    /// expressions, so arguments must not carry side effects the caller needs.
    /// </summary>
    [Conditional("TELDEZO_VERBOSE")]
    public static void Log(string msg) => UnityEngine.Debug.Log(msg);

    [Conditional("TELDEZO_VERBOSE")]
    public static void Warn(string msg) => UnityEngine.Debug.LogWarning(msg);
}
