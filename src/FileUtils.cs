/// <summary>
/// Declares FileUtils as a static class that has no members.
/// </summary>
public static class FileUtils
{
}
