using System.IO;
using UnityEngine;

/// <summary>
/// Picks a save path per platform and copies an already written export file to where the user
/// chooses.
/// </summary>
public class FileSaverHelper : FileSaverInterface
{

    public void saveFile(string exportTitle, string filename, string filePath)
    {
        // chars such as *<> can be used on win/apple but further down the line are not allowed for some programms to import -> replac
        string tmpFilename = ReplaceInvalidChars(filename);

        // Only the editorWindows, editorIOS, windows_standalone, iOS_standalone and iOS cases are
        // handled; any other OS value opens no dialog and copies nothing.
        switch (OSHelper.getOS())
        {
            case OS.editorWindows:
                Debug.Log("starting PCF picker");
                this.startWindowsSaver(exportTitle, tmpFilename, filePath);
                break;
            case OS.editorIOS:
            case OS.windows_standalone:
            case OS.iOS_standalone:
                Debug.Log("starting standalone picker");
                this.startPCSaver(exportTitle, tmpFilename, filePath);
                break;
            case OS.iOS:
                Debug.Log("starting ios picker");
                this.startIOSSave(exportTitle, tmpFilename, filePath);
                break;
        }
    }



    /**
    * iOs needs a file picker and a temporary representation of the file outside the app folder
    * as a temporary repesentation of the file we use a folder inside the Jawmodels/STLOutput folder
    */
    private void startIOSSave(string exportTitle, string filename, string filePath)
    {

        string directoryPath = Path.GetDirectoryName(filePath);
        // The copy keeps the source folder but takes the sanitized filename, so the exported file
        // name can differ from the name of the source file.
        string tmpPath = directoryPath + "/tmp/" + filename;


        /** per default application file cant be accessed by file picker -> save file in a new folder within APP/Documents/STLOutput/tmp
        *  cant be save files anywhere in APP/Documents
        */
        Directory.CreateDirectory(directoryPath + "/tmp");
        // Overwrite is true, so a copy left behind by an earlier export that never reached its
        // callback is replaced rather than throwing.
        File.Copy(filePath, tmpPath, true);

        if (NativeFilePicker.CanExportFiles())
        {
            NativeFilePicker.ExportFile(tmpPath, (bool succes) =>
            {
                Debug.Log("Save file ios " + succes.ToString());
                // The temporary copy is deleted whether the export succeeded or not.
                File.Delete(tmpPath);
            });
        }
        else
        {
            Debug.LogError("This device cant export files");
        }
    }


    /**
   * standalone builds need a file picker
   */
    private void startWindowsSaver(string exportTitle, string filename, string filePath)
    {

        startPCSaver(exportTitle, filename, filePath);
    }


    /**
    * standalone builds need a file picker
    */
    public void startPCSaver(string exportTitle, string filename, string filePath)
    {
        // The extension comes from the source file, not from filename, so "jaw.stl" gives the
        // dialog filter "stl".
        string extension = System.IO.Path.GetExtension(filePath).Replace(".", "");
        string initialDir = FilePickerHelper.getRememberedDir(FileType.MODEL);
        if (string.IsNullOrEmpty(initialDir))
        {
            // Falls back to the last folder saved by this dialog; a folder that no longer exists,
            // or one that cannot be checked, becomes empty so the dialog opens at its default
            // location.
            initialDir = UnityEngine.PlayerPrefs.GetString("FileSaver_LastDir", "");
            try { if (!string.IsNullOrEmpty(initialDir) && !System.IO.Directory.Exists(initialDir)) initialDir = ""; } catch { initialDir = ""; }
        }

        SFB.StandaloneFileBrowser.SaveFilePanelAsync(exportTitle, initialDir, filename, extension, (string path) =>
        {
            if (path == null || path.Length == 0)
            {
                Debug.Log("File saving canceled");
                return;
            }

            Debug.Log("save file to path" + path);
            // An existing file at the chosen path is overwritten; the dialog has confirmed it.
            File.Copy(filePath, path, true);

            try
            {
                // A failure while remembering the folder is ignored.
                var dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    UnityEngine.PlayerPrefs.SetString("FileSaver_LastDir", dir);
                    UnityEngine.PlayerPrefs.Save();
                }
            }
            catch { }
        });
    }

    public static string ReplaceInvalidChars(string filename)
    {
        // Each invalid character becomes "_", e.g. "a*b<c" gives "a_b_c" on a platform that
        // rejects "*" and "<".
        return string.Join("_", filename.Split(System.IO.Path.GetInvalidFileNameChars()));
    }

}
