using System.IO;
using UnityEngine;

/// <summary>
/// Opens the platform's open-file dialog for scans or case files and reports the answer to
/// fileDelegate. Like the save dialog in FileSaverHelper, iPhone and iPad use the native document
/// picker and every other platform the standalone file browser. The folder of the last picked
/// file is remembered per file type and is where the next dialog of that type opens.
/// </summary>
public class FilePickerHelper : MonoBehaviour
{
    public FilePickerDelegate fileDelegate;

    private FileType lastFileType = FileType.MODEL;

    public void pickFile(FileType fileType)
    {
        lastFileType = fileType;
        OS os = OSHelper.getOS();
        if (os == OS.iOS || os == OS.iPadOS)
        {
            startNativeFilePicker(fileType);
        }
        else
        {
            startPCFilePicker();
        }
    }

    /// <summary>
    /// The standalone dialog for the last asked file type, also usable from the debug panel on any
    /// platform.
    /// </summary>
    public void startPCFilePicker()
    {
        FileType fileType = lastFileType;
        string title = fileType == FileType.VIS ? "Open case file" : "Open jaw scan";
        SFB.StandaloneFileBrowser.OpenFilePanelAsync(title, getRememberedDir(fileType), getFilters(fileType), false, (string[] paths) =>
        {
            // An empty selection (or an empty first entry) is how the dialog reports a cancel.
            if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(paths[0]))
                reportCanceled();
            else
                reportPicked(fileType, paths[0]);
        });
    }

    private void startNativeFilePicker(FileType fileType)
    {
        string[] allowedTypes;
        if (fileType == FileType.VIS)
        {
            allowedTypes = new string[] { NativeFilePicker.ConvertExtensionToFileType("vis") };
        }
        else
        {
            var modelExtensions = LoadableFileExtensionMethods.getModelExtensions();
            allowedTypes = new string[modelExtensions.Count];
            for (int i = 0; i < modelExtensions.Count; i++)
                allowedTypes[i] = NativeFilePicker.ConvertExtensionToFileType(LoadableFileExtensionMethods.getExtension(modelExtensions[i]).TrimStart('.'));
        }
        NativeFilePicker.PickFile((string path) =>
        {
            if (string.IsNullOrEmpty(path))
                reportCanceled();
            else
                reportPicked(fileType, path);
        }, allowedTypes);
    }

    private void reportPicked(FileType fileType, string path)
    {
        Debug.Log("File picked: " + path);
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            PlayerPrefs.SetString(rememberedDirKey(fileType), dir);
            PlayerPrefs.Save();
        }
        fileDelegate?.filePicked(path);
    }

    private void reportCanceled()
    {
        Debug.Log("File picking canceled");
        fileDelegate?.filePickCanceled();
    }

    /// <summary>
    /// The folder of the last file picked for this type; empty when none was picked yet or the
    /// folder no longer exists.
    /// </summary>
    public static string getRememberedDir(FileType fileType)
    {
        string dir = PlayerPrefs.GetString(rememberedDirKey(fileType), "");
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) return "";
        return dir;
    }

    private static string rememberedDirKey(FileType fileType)
    {
        return "FilePicker_LastDir_" + fileType;
    }

    private static SFB.ExtensionFilter[] getFilters(FileType fileType)
    {
        if (fileType == FileType.VIS)
            return new SFB.ExtensionFilter[] { new SFB.ExtensionFilter("Case files", "vis") };

        var modelExtensions = LoadableFileExtensionMethods.getModelExtensions();
        string[] extensions = new string[modelExtensions.Count];
        for (int i = 0; i < modelExtensions.Count; i++)
            extensions[i] = LoadableFileExtensionMethods.getExtension(modelExtensions[i]).TrimStart('.');
        return new SFB.ExtensionFilter[] { new SFB.ExtensionFilter("3D scans", extensions) };
    }
}
