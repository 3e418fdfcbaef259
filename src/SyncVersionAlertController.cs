using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Overlay shown when the cloud holds a newer version of the case being opened. Three choices:
// download the newer version, cancel, or open the local copy.
public class SyncVersionAlertController : MonoBehaviour
{
    [Header("UI References")]
    public TMP_Text titleText;
    public TMP_Text subtitleText;
    public Button downloadButton;
    public Button cancelButton;
    public Button openLocalButton;

    private Action onDownload;
    private Action onCancel;
    private Action onOpenLocal;

    void Awake()
    {
        if (downloadButton != null) downloadButton.onClick.AddListener(DownloadTapped);
        if (cancelButton != null) cancelButton.onClick.AddListener(CancelTapped);
        if (openLocalButton != null) openLocalButton.onClick.AddListener(OpenLocalTapped);
    }

    /// <summary>
    /// Title and subtitle replace the current text only when given and non-empty.
    /// </summary>
    public void Show(Action download, Action cancel, Action openLocal, string title = null, string subtitle = null)
    {
        onDownload = download;
        onCancel = cancel;
        onOpenLocal = openLocal;
        if (titleText    != null && !string.IsNullOrEmpty(title))    titleText.text    = title;
        if (subtitleText != null && !string.IsNullOrEmpty(subtitle)) subtitleText.text = subtitle;
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void DownloadTapped()
    {
        var cb = onDownload;
        Hide();
        cb?.Invoke();
    }

    public void CancelTapped()
    {
        var cb = onCancel;
        Hide();
        cb?.Invoke();
    }

    public void OpenLocalTapped()
    {
        var cb = onOpenLocal;
        Hide();
        cb?.Invoke();
    }
}
