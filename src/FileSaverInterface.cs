/// <summary>
/// A contract for saving a file, given an export title, a file name and a path.
/// </summary>
public interface FileSaverInterface
{
    void saveFile(string exportTitle, string filename, string filePath);
}
