// Stand-in for SimpleFileBrowser's FileBrowser and ListItem: the load dialog answers with the next picked path
// (see FileDialogAnswers) if that file or folder exists, else it is cancelled.
using System.IO;
using UnityEngine;

namespace SimpleFileBrowser
{
    public static class FileBrowser
    {
        public delegate void OnSuccess(string path);
        public delegate void OnCancel();

        public static bool ShowLoadDialog(OnSuccess onSuccess, OnCancel onCancel, bool folderMode = false, string initialPath = null, string title = "Load", string loadButtonText = "Select")
        {
            string path = FileDialogAnswers.Next();
            if (path != null && !Path.IsPathRooted(path) && !string.IsNullOrEmpty(initialPath)) path = Path.Combine(initialPath, path);
            if (path != null) path = Path.GetFullPath(path);
            if (path == null || !(folderMode ? Directory.Exists(path) : File.Exists(path)))
            {
                if (path != null) Debug.LogWarning(title + ": no such " + (folderMode ? "folder" : "file") + " " + path);
                onCancel?.Invoke();
            }
            else onSuccess?.Invoke(path);
            return true;
        }
    }

    public class ListItem : MonoBehaviour
    {
    }
}
