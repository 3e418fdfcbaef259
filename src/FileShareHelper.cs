/// <summary>
/// Reports file sharing as unsupported and ignores every share request.
/// </summary>
public class FileShareHelper : FileShareHelperInterface
{
    public void shareFile(string exportTitle, string filename, string filePath)
    {
    }

    public bool isAbleToShareFile()
    {
        return false;
    }
}
