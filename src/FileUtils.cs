// Stand-in for the app's missing FileUtils (imported with `using static` by WorkspaceLoader; nothing in it is called).

public static class FileUtils
{
}
