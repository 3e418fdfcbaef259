using System;
using UnityEngine;
using TMPro;

// Overlay shown when the cloud could not be reached. Gives the user two options:
// try again, or fall back to the local copy.
public class NoConnectionAlertController : MonoBehaviour
{
    [Header("UI References")]
    public TMP_Text titleText;
    public TMP_Text subtitleText;

    private Action onTryAgain;
    private Action onUseLocal;

    /// <summary>
    /// Title and subtitle replace the current text only when given and non-empty; otherwise the
    /// previous text stays.
    /// </summary>
    public void Show(Action tryAgain, Action useLocal, string title = null, string subtitle = null)
    {
        onTryAgain = tryAgain;
        onUseLocal = useLocal;
        if (titleText    != null && !string.IsNullOrEmpty(title))    titleText.text    = title;
        if (subtitleText != null && !string.IsNullOrEmpty(subtitle)) subtitleText.text = subtitle;
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void TryAgainTapped()
    {
        // The callback is read before Hide so it is still invoked even if hiding triggers handlers
        // that replace it.
        var cb = onTryAgain;
        Hide();
        cb?.Invoke();
    }

    public void UseLocalTapped()
    {
        var cb = onUseLocal;
        Hide();
        cb?.Invoke();
    }
}
