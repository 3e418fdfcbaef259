// Stand-in for StandaloneFileBrowser's SFB.StandaloneFileBrowser and ExtensionFilter: the open and save dialogs
// answer with the next picked path (see SimpleFileBrowser.FileDialogAnswers), resolved as a dialog would;
// a cancelled open gives no paths, a cancelled save "".
using System;
using System.IO;
using System.Linq;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        // Only an existing file that one of the filters shows can be opened.
        public static void OpenFilePanelAsync(string title, string directory, ExtensionFilter[] extensions, bool multiselect, Action<string[]> cb)
        {
            string path = Resolve(SimpleFileBrowser.FileDialogAnswers.Next(), directory);
            string ext = path == null ? "" : Path.GetExtension(path).TrimStart('.');
            bool shown = extensions == null || extensions.Length == 0
                || extensions.Any(f => f.Extensions.Any(e => e == "*" || string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)));
            if (path != null && (!File.Exists(path) || !shown))
            {
                UnityEngine.Debug.LogWarning(title + ": cannot open " + path);
                path = null;
            }
            cb(path == null ? new string[0] : new[] { path });
        }

        public static void SaveFilePanelAsync(string title, string directory, string defaultName, string extension, Action<string> cb)
        {
            string path = Resolve(SimpleFileBrowser.FileDialogAnswers.Next(), directory);
            if (path == null) { cb(""); return; }
            if (Directory.Exists(path)) path = Path.Combine(path, defaultName);
            if (!string.IsNullOrEmpty(extension) && !path.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase)) path += "." + extension;
            cb(path);
        }

        // A relative answer is taken in the folder the dialog opened at.
        static string Resolve(string path, string directory)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (!Path.IsPathRooted(path) && !string.IsNullOrEmpty(directory)) path = Path.Combine(directory, path);
            return Path.GetFullPath(path);
        }
    }
}
