/*
 * Collects upper and lower jaw model paths from file dialogs, JSON or direct calls, shows them in
 * labels, and hands them to the model initializer. The paths live in the two public fields.
 * loadModels copies them into a fresh two-entry array, upper first and lower second, starts
 * loading and hides the dialog. setJawsUrl and setJawUrl start loading as soon as either path is
 * non-empty. In the editor, while the name field still holds the default URL, Start also lists
 * local .vis files and keeps the save URL in step with that field.
 */
using SimpleFileBrowser;
using TMPro;
using System;
using System.Runtime.InteropServices;

using UnityEngine;
using AOT;
using UnityEngine.Events;
using System.IO;

public class JawModelFileSelector : MonoBehaviour
{
    public string upperJawModelPath = "";
    public string lowerJawModelPath = "";
    public GameObject dialogPack;
    public WorkspaceLoader workspaceLoader;
    public TextMeshProUGUI upperJawPathText;
    public TextMeshProUGUI lowerJawPathText;
    public JawModelInitializer modelInitializer;
    public GameObject availableVisFilesScrollViewContent;
    public GameObject visFileItemTemplate;
    public TMP_InputField customNameInputField;

    /// <summary>
    /// Signature of native path callbacks, with the string marshalled as a null-terminated ANSI
    /// pointer.
    /// </summary>
    private delegate void pathCallback([MarshalAs(UnmanagedType.LPStr)] string path);
    /// <summary>
    /// Instance that the static native callbacks write into; each handler clears it after use, so
    /// it must be set again before every callback.
    /// </summary>
    private static JawModelFileSelector shared;

    private void Start()
    {
        // Only in the editor, and only while the name field holds the default URL, are the file
        // list and rename listener set up.
        if (Application.isEditor && customNameInputField.text == IosAppInfoDefaults.DEFAULT_VIS_FILE_URL)
        {
            findAllVisAndBuildChoices();
            customNameInputField.onValueChanged.AddListener(delegate (string url)
            {
                // The extension check ignores case, so "a.VIS" is kept as is and "a" becomes
                // "a.vis".
                if(url.ToLower().EndsWith(".vis") == false)
                {
                    url += ".vis";
                }
                workspaceLoader.getIosAppInfo().visFileUrl = url;
                Debug.Log("Rename save url to: " + url);
            });
        }
    }
    private void findAllVisAndBuildChoices()
    {
        // Searches the process working directory, and each returned path keeps the "." directory
        // prefix.
        string[] filenames = Directory.GetFiles(".", "*.vis");
        foreach (string file in filenames)
        {
            VisFileItemHandler handler = Instantiate(visFileItemTemplate, availableVisFilesScrollViewContent.transform).GetComponent<VisFileItemHandler>();
            handler.fileNameLabel.text = file;
            handler.loadButton.OnClick.AddListener(delegate ()
            {
                // Points the URL at this file for the loadWorkspace call, then sets it back to the
                // name field's text.
                workspaceLoader.getIosAppInfo().visFileUrl = file;
                workspaceLoader.loadWorkspace();
                workspaceLoader.getIosAppInfo().visFileUrl = customNameInputField.text;
            });
            handler.fillSaveButton.OnClick.AddListener(delegate ()
            {
                // Setting the text fires the onValueChanged listener from Start, which makes this
                // file the save URL.
                customNameInputField.text = file;
            });
        }
    }
    public void selectUpperJawModel()
    {
        // Only the success callback records the path, so cancelling keeps the old one; choosing a
        // file does not start loading.
        FileBrowser.ShowLoadDialog(delegate (string newPath)
        {
            this.upperJawModelPath = newPath;
            this.upperJawPathText.text = newPath;
        }, delegate ()
        {
        }, false, null, "Load", "Select");
    }
    /// <summary>
    /// Works like setJawsUrl, but reads both URLs from a JSON JawIosEntity.
    /// </summary>
    private void setJawUrl(string jawUrl)
    {
        JawIosEntity jawUrlParsed = JsonUtility.FromJson<JawIosEntity>(jawUrl);
        if (jawUrlParsed.lowerJawUrl != "")
        {
            this.lowerJawModelPath = jawUrlParsed.lowerJawUrl;
            this.lowerJawPathText.text = jawUrlParsed.lowerJawUrl;
        }
        if (jawUrlParsed.upperJawUrl != "")
        {
            this.upperJawModelPath = jawUrlParsed.upperJawUrl;
            this.upperJawPathText.text = jawUrlParsed.upperJawUrl;
        }
        if (jawUrlParsed.upperJawUrl != "" || jawUrlParsed.lowerJawUrl != "")
        {
            this.loadModels();            
        }
    }

    /// <summary>
    /// An empty argument keeps that jaw's current path, and loading then uses whatever path the
    /// other jaw already has.
    /// </summary>
    public void setJawsUrl(string upperJawUrl, string lowerJawUrl)
    {
        if (lowerJawUrl != "")
        {
            this.lowerJawModelPath = lowerJawUrl;
            this.lowerJawPathText.text = lowerJawUrl;
        }
        if (upperJawUrl != "")
        {
            this.upperJawModelPath = upperJawUrl;
            this.upperJawPathText.text = upperJawUrl;
        }
        if (upperJawUrl != "" || lowerJawUrl != "")
        {
            this.loadModels();
        }
    }

    [MonoPInvokeCallback(typeof(pathCallback))]
    private static void handleUpperJawModelPath([MarshalAs(UnmanagedType.LPStr)] string path)
    {
        shared.upperJawModelPath = path;
        shared.upperJawPathText.text = path;
        // Clearing shared means each registration serves a single callback.
        shared = null;
    }

    public void selectLowerJawModel()
    {
        FileBrowser.ShowLoadDialog(delegate (string newPath)
        {
            this.lowerJawModelPath = newPath;
            this.lowerJawPathText.text = newPath;
        }, delegate ()
        {
        }, false, null, "Load", "Select");
    }

    [MonoPInvokeCallback(typeof(pathCallback))]
    private static void handleLowerJawModelPath([MarshalAs(UnmanagedType.LPStr)] string path)
    {
        shared.lowerJawModelPath = path;
        shared.lowerJawPathText.text = path;
        shared = null;
    }

    public void loadModels()
    {
        // A new array on each call, so no entries from an earlier load carry over.
        this.modelInitializer.paths = new string[2];
        // With neither path set in the editor, the bundled example scans are loaded instead.
        if(lowerJawModelPath == "" && upperJawModelPath == "" && Application.isEditor)
        {
            this.modelInitializer.paths[0] = this.upperJawModelPath;
            this.modelInitializer.paths[0] = "Assets/Models/ExampleJaws/2019-08m-UpperJawScan.stl";
            this.modelInitializer.paths[1] = "Assets/Models/ExampleJaws/2019-08m-LowerJawScan.stl";
        }
        else
        {
            // Empty paths are passed on unchanged, e.g. only an upper path set gives [upperPath,
            // ""].
            this.modelInitializer.paths[0] = this.upperJawModelPath;
            this.modelInitializer.paths[1] = this.lowerJawModelPath;
        }
        
        this.modelInitializer.loadModel();
        this.dialogPack.SetActive(false);
    }

}
