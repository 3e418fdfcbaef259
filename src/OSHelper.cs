using UnityEngine;

/// <summary>
/// Platform checks. getOS maps the running platform onto the app's OS values; the desktop families
/// that use Control for shortcuts (Windows, Linux) map onto the Windows values, macOS onto the
/// Apple standalone values, where Command is the modifier.
/// </summary>
public static class OSHelper
{
    public static bool isEditor()
    {
        return Application.isEditor;
    }

    public static OS getOS()
    {
        switch (Application.platform)
        {
            case RuntimePlatform.OSXEditor:
                return OS.editorIOS;
            case RuntimePlatform.WindowsEditor:
            case RuntimePlatform.LinuxEditor:
                return OS.editorWindows;
            case RuntimePlatform.OSXPlayer:
                return OS.iOS_standalone;
            case RuntimePlatform.IPhonePlayer:
                // iPads report the same platform; the device model tells them apart.
                return SystemInfo.deviceModel.StartsWith("iPad") ? OS.iPadOS : OS.iOS;
            default:
                return OS.windows_standalone;
        }
    }

    /// <summary>
    /// Logs which platform symbols this build was compiled with, for support logs.
    /// </summary>
    public static void debugPreprocesors()
    {
        string defines = "";
#if UNITY_EDITOR
        defines += " UNITY_EDITOR";
#endif
#if UNITY_IOS
        defines += " UNITY_IOS";
#endif
#if UNITY_STANDALONE_OSX
        defines += " UNITY_STANDALONE_OSX";
#endif
#if UNITY_STANDALONE_WIN
        defines += " UNITY_STANDALONE_WIN";
#endif
        Debug.Log("Platform defines:" + (defines.Length == 0 ? " none" : defines) + "; platform " + Application.platform + ", OS " + getOS());
    }
}
