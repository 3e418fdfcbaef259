/// <summary>
/// A contract that reports whether sharing is possible and shares a titled file by its path.
/// </summary>
public interface FileShareHelperInterface
{
    bool isAbleToShareFile();
    void shareFile(string exportTitle, string filename, string filePath);
}
