using System;
using UnityEngine;
using TMPro;

// Shown when the case is being held by a different device. Lets the user either
// open it anyway or back out and try again.
public class OpenOnDeviceAlertController : MonoBehaviour
{
    [Header("UI References")]
    public TMP_Text titleText;
    public TMP_Text subtitleText;

    private Action onOpenAnyway;
    private Action onTryAgain;

    /// <summary>
    /// Title and subtitle replace the current text only when given and non-empty; otherwise the
    /// previous text stays.
    /// </summary>
    public void Show(Action openAnyway, Action tryAgain, string title = null, string subtitle = null)
    {
        onOpenAnyway = openAnyway;
        onTryAgain = tryAgain;
        if (titleText    != null && !string.IsNullOrEmpty(title))    titleText.text    = title;
        if (subtitleText != null && !string.IsNullOrEmpty(subtitle)) subtitleText.text = subtitle;
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void OpenAnywayTapped()
    {
        // The callback is read before Hide so it is still invoked even if hiding triggers handlers
        // that replace it.
        var cb = onOpenAnyway;
        Hide();
        cb?.Invoke();
    }

    public void TryAgainTapped()
    {
        var cb = onTryAgain;
        Hide();
        cb?.Invoke();
    }
}
