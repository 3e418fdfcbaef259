/*
 * Drives a reusable confirmation alert: a caller shows it with a primary and a cancel handler, and
 * each button callback runs its handler and hides the object. One overload restores the title and
 * labels captured from the inspector texts, and the other writes custom text first. The originals
 * are captured at most once, in Awake or just before the first custom text, so custom text is
 * never stored as an original.
 */
using System;
using TMPro;
using UnityEngine;

public class DeleteAlertController : MonoBehaviour {

    public TMP_Text titleText;
    public TMP_Text deleteButtonText;
    public TMP_Text cancelButtonText;

    // Original title and button labels, restored when the plain delete prompt is shown again
    // after a custom-labelled alert.
    string originalTitle;
    string originalDeleteLabel;
    string originalCancelLabel;

    /// <summary>
    /// Both handlers are replaced on every show, so only the most recent pair is ever invoked.
    /// </summary>
    System.Action cancel;
    System.Action delete;

    /// <summary>
    /// Guards the capture, so an Awake that first runs when an inactive alert is shown with custom
    /// text does not read that text back as original.
    /// </summary>
    bool originalsCaptured;

    void Awake() {
        captureOriginals();
    }

    // Also called before the first custom text is written, as an alert that starts inactive
    // wakes only when it is first shown.
    void captureOriginals() {
        if (originalsCaptured) return;
        originalsCaptured = true;
        if (titleText != null) originalTitle = titleText.text;
        if (deleteButtonText != null) originalDeleteLabel = deleteButtonText.text;
        if (cancelButtonText != null) originalCancelLabel = cancelButtonText.text;
    }

    public void setAlertVisible(System.Action delete, System.Action cancel) {
        // Before any capture the originals are null and nothing is restored. If the object is
        // inactive, the SetActive below wakes it, and Awake then captures the untouched texts.
        if (titleText != null && originalTitle != null)
            titleText.text = originalTitle;
        if (deleteButtonText != null && originalDeleteLabel != null)
            deleteButtonText.text = originalDeleteLabel;
        if (cancelButtonText != null && originalCancelLabel != null)
            cancelButtonText.text = originalCancelLabel;
        this.cancel = cancel;
        this.delete = delete;
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Reusable, generic confirm alert — configurable title / primary / cancel button labels.
    /// Button labels left null keep their current text.
    /// The primary action fires via the delete handler; cancel runs the cancel handler.
    /// </summary>
    public void setAlertVisible(System.Action primaryAction, System.Action cancelAction,
                                string title, string primaryButtonLabel = null, string cancelButtonLabel = null) {
        captureOriginals();
        if (titleText != null) titleText.text = title;
        // A null label keeps what is shown now. That may be an earlier custom label, such as a
        // previous call's Discard, rather than the original.
        if (primaryButtonLabel != null && deleteButtonText != null) deleteButtonText.text = primaryButtonLabel;
        if (cancelButtonLabel != null && cancelButtonText != null) cancelButtonText.text = cancelButtonLabel;
        cancel = cancelAction;
        delete = primaryAction;
        gameObject.SetActive(true);
    }

    public void deleteTapped() {
        delete();
        gameObject.SetActive(false);
    }

    public void cancelTapped() {
        cancel();
        gameObject.SetActive(false);
    }

}
