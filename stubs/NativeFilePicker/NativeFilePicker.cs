// Stand-in for NativeFilePicker (global class, plus its namespace NativeFilePickerNamespace): picking and exporting
// take the next picked path (see SimpleFileBrowser.FileDialogAnswers); with none left they are cancelled. A file
// type here is the file extension.
using System;
using System.IO;
using System.Linq;

public static class NativeFilePicker
{
    public delegate void FilePickedCallback(string path);
    public delegate void FilesExportedCallback(bool success);

    public static bool CanExportFiles() => true;

    public static string ConvertExtensionToFileType(string extension) => extension.TrimStart('.').ToLowerInvariant();

    // Only an existing file of one of the allowed types can be picked; a cancel gives null.
    public static void PickFile(FilePickedCallback callback, params string[] allowedFileTypes)
    {
        string path = SimpleFileBrowser.FileDialogAnswers.Next();
        if (!string.IsNullOrEmpty(path))
        {
            path = Path.GetFullPath(path);
            string type = ConvertExtensionToFileType(Path.GetExtension(path));
            if (!File.Exists(path) || (allowedFileTypes != null && allowedFileTypes.Length > 0 && !allowedFileTypes.Contains(type)))
            {
                UnityEngine.Debug.LogWarning("NativeFilePicker: cannot pick " + path);
                path = null;
            }
        }
        callback?.Invoke(string.IsNullOrEmpty(path) ? null : path);
    }

    public static void ExportFile(string filePath, FilesExportedCallback callback)
    {
        string path = SimpleFileBrowser.FileDialogAnswers.Next();
        if (string.IsNullOrEmpty(path)) { callback?.Invoke(false); return; }
        path = Path.GetFullPath(path);
        if (Directory.Exists(path)) path = Path.Combine(path, Path.GetFileName(filePath));
        bool success;
        try { File.Copy(filePath, path, true); success = true; }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { UnityEngine.Debug.LogWarning("NativeFilePicker: " + e.Message); success = false; }
        callback?.Invoke(success);
    }
}

namespace NativeFilePickerNamespace
{
}
