using System;

/// <summary>
/// Enum describing all supported OSs in this project
/// </summary>
public enum OS { editorIOS, editorWindows, windows_standalone, iOS, iOS_standalone, iPadOS }
