using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Dialog that picks an upper and/or a lower scan. Opened for comparison, its confirm loads them
/// as overlays beside the jaws (AlignStageController.loadCompareModels); opened for a refinement,
/// the same confirm hands the two paths to the refinement instead (consumeRefinementIfActive),
/// where no scan at all means an empty refinement.
/// </summary>
public class CompareModelImportController : MonoBehaviour, FilePickerDelegate
{
    public AlignStageController alignStageController;
    public FilePickerHelper pickerHelper;

    public TextMeshProUGUI titleText;
    public Button upperJawButton;
    public Button lowerJawButton;
    public TextMeshProUGUI upperJawText;
    public TextMeshProUGUI lowerJawText;
    public Button confirmButton;
    public Button cancelButton;

    public string upperJawUrl;
    public string lowerJawUrl;

    private Action<string, string> refinementCallback;
    private bool isPickingUpper;
    private bool listenersAdded;

    void Start()
    {
        addListeners();
        refreshView();
    }

    private void addListeners()
    {
        if (listenersAdded)
            return;
        listenersAdded = true;
        upperJawButton?.onClick.AddListener(() => pickJaw(true));
        lowerJawButton?.onClick.AddListener(() => pickJaw(false));
        confirmButton?.onClick.AddListener(onConfirmTapped);
        cancelButton?.onClick.AddListener(close);
    }

    public void open()
    {
        refinementCallback = null;
        show();
    }

    /// <summary>The callback gets the upper and lower path (null for a jaw not picked) on confirm.</summary>
    public void openForRefinement(Action<string, string> onConfirmed)
    {
        refinementCallback = onConfirmed;
        show();
    }

    private void show()
    {
        upperJawUrl = null;
        lowerJawUrl = null;
        gameObject.SetActive(true);
        addListeners();
        refreshView();
    }

    public void close()
    {
        refinementCallback = null;
        gameObject.SetActive(false);
    }

    /// <summary>
    /// When the dialog was opened for a refinement: closes it, hands the picked paths over and
    /// returns true; otherwise returns false and the scans load as comparison.
    /// </summary>
    public bool consumeRefinementIfActive()
    {
        if (refinementCallback == null)
            return false;
        var callback = refinementCallback;
        string upper = upperJawUrl, lower = lowerJawUrl;
        close();
        callback(upper, lower);
        return true;
    }

    public void onConfirmTapped()
    {
        if (!canConfirm())
            return;
        alignStageController.loadCompareModels();
    }

    /// <summary>A comparison needs at least one scan; a refinement may be confirmed empty.</summary>
    private bool canConfirm()
    {
        return refinementCallback != null || !string.IsNullOrEmpty(upperJawUrl) || !string.IsNullOrEmpty(lowerJawUrl);
    }

    private void pickJaw(bool upper)
    {
        isPickingUpper = upper;
        pickerHelper.fileDelegate = this;
        pickerHelper.pickFile(FileType.MODEL);
    }

    public void filePicked(string path)
    {
        bool isModel = false;
        foreach (LoadableFileExtension formatType in LoadableFileExtensionMethods.getModelExtensions())
        {
            if (path.EndsWith(LoadableFileExtensionMethods.getExtension(formatType), StringComparison.OrdinalIgnoreCase))
            {
                isModel = true;
                break;
            }
        }
        if (!isModel)
        {
            Debug.LogWarning("Compare import: unsupported file " + path);
            return;
        }
        if (isPickingUpper)
            upperJawUrl = path;
        else
            lowerJawUrl = path;
        refreshView();
    }

    public void filePickCanceled()
    {
    }

    private void refreshView()
    {
        if (titleText != null)
            titleText.text = refinementCallback != null ? "Refinement scans" : "Compare with another scan";
        if (upperJawText != null)
            upperJawText.text = string.IsNullOrEmpty(upperJawUrl) ? "Upper jaw: none" : Path.GetFileName(upperJawUrl);
        if (lowerJawText != null)
            lowerJawText.text = string.IsNullOrEmpty(lowerJawUrl) ? "Lower jaw: none" : Path.GetFileName(lowerJawUrl);
        if (confirmButton != null)
            confirmButton.interactable = canConfirm();
    }
}
