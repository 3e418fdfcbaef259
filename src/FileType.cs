/// <summary>
/// Enum describing type of a loaded file
/// </summary>
public enum FileType { MODEL, VIS }
