/// <summary>
/// A callback contract that reports either the picked file path or a cancelled pick.
/// </summary>
public interface FilePickerDelegate
{
    void filePicked(string path);
    void filePickCanceled();
}
