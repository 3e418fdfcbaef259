using System;

/// <summary>
/// Enum describing all possible ateeth jaw types
/// </summary>
public enum JawType { upper, lower, }
