using System;

/// <summary>
/// Enum describing all support files TeldeZo can read.
/// </summary>
public enum LoadableFileExtension { STL, OBJ, PLY, VIS }
