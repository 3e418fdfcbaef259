using UnityEngine;
using TMPro;
using System.Text.RegularExpressions;

/// <summary>
/// Edits the patient notes; saving stores them locally and then tries to send them to the cloud.
/// </summary>
public class PatientDescriptionPanelController : ILicenseDependent
{
    [Header("Dependencies")]
    public PatientDescriptionRepository patientDescriptionRepository;

    [Header("Public UI properties")]
    public TMP_InputField inputField;
    public TMP_Text text;

    private void OnEnable()
    {
        if (patientDescriptionRepository != null && inputField != null)
        {
            inputField.text = patientDescriptionRepository.getUserDescription();
            // Focuses the field on opening so the user can type straight away.
            inputField.Select();
            inputField.ActivateInputField();
        }
    }
    public void showPanel()
    {
        gameObject.SetActive(true);
    }

    public void closeTapped()
    {
        if (patientDescriptionRepository != null && inputField != null)
        {
            patientDescriptionRepository.saveUserDescription(inputField.text);
            // Local save comes first, so the notes stay stored even if the cloud push is skipped
            // or fails.
            PushNotesToCloud(inputField.text);
        }


        gameObject.SetActive(false);
    }

    private void PushNotesToCloud(string notesText)
    {
        try
        {
            var syncManager = UnityEngine.Object.FindAnyObjectByType<CaseSyncManager>(FindObjectsInactive.Include);
            // With no sync manager, no workspace loader or no patient cloud id the notes remain
            // local only, and nothing is logged.
            if (syncManager == null) return;
            var wl = UnityEngine.Object.FindAnyObjectByType<WorkspaceLoader>(FindObjectsInactive.Include);
            if (wl == null) return;
            var appInfo = wl.getIosAppInfo();
            string supabaseId = appInfo?.patientSupabaseId;
            if (string.IsNullOrEmpty(supabaseId)) return;

            // The task is not awaited, so errors it raises later are not caught here and the log
            // below does not confirm the upload.
            _ = syncManager.UpdatePatientNotesAsync(supabaseId, notesText);
            UnityEngine.Debug.Log("[PatientDescription] Notes pushed to cloud");
        }
        catch (System.Exception ex)
        {
            UnityEngine.Debug.LogWarning("[PatientDescription] Cloud push failed: " + ex.Message);
        }
    }

    public override void doOnLicenseMet()
    {
        if (inputField != null)
        {
            inputField.readOnly = false;
        }
        if (text != null)
        {
            text.text = "Save";
        }
    }

    /// <summary>
    /// Both license states keep the field editable and the label "Save".
    /// </summary>
    public override void doOnLicenseNotMet()
    {
        if (inputField != null)
        {
            inputField.readOnly = false;
        }
        if (text != null)
        {
            text.text = "Save";
        }
    }

    // Doctor-notes helpers: TMP rich-text buttons + line-start bullet insert.
    // B / I wrap the current selection in <b> / <i> tags; Bullet inserts at the
    // caret's line-start.

    public void insertBold()
    {
        ApplyRichTextTag("b");
    }

    public void insertItalic()
    {
        ApplyRichTextTag("i");
    }

    public void insertBullet()
    {
        if (inputField == null) return;

        // Read before text is replaced, so the caret can be moved past the two inserted
        // characters.
        int caret = inputField.caretPosition;
        string text = inputField.text;

        // Walk back to the start of the current line (after the previous '\n'
        // or at offset 0).
        int lineStart = caret;
        while (lineStart > 0 && text[lineStart - 1] != '\n') lineStart--;

        // Prepend "• " at the line-start so the user can keep typing the line.
        inputField.text = text.Insert(lineStart, "• ");
        // Adds the length of "• " (2), keeping the caret on the same character it was next to.
        inputField.caretPosition = caret + 2;
    }

    public void clearFormatting()
    {
        if (inputField == null) return;

        // Strip all <...> tags (cheap regex). Any tag the user typed by hand
        // (e.g. "<color=red>...</color>") is also removed; that is intended —
        // the Clear button is the "strip every formatting marker" tool.
        string stripped = Regex.Replace(inputField.text, "<[^>]*>", "");
        inputField.text = stripped;
    }

    // ---- helpers ----

    private void ApplyRichTextTag(string tag)
    {
        if (inputField == null) return;

        // Anchor and focus are ordered so a selection made from right to left is wrapped the same
        // way.
        int anchor = Mathf.Min(inputField.selectionAnchorPosition, inputField.selectionFocusPosition);
        int focus = Mathf.Max(inputField.selectionAnchorPosition, inputField.selectionFocusPosition);

        string text = inputField.text;
        string openTag = "<" + tag + ">";
        string closeTag = "</" + tag + ">";

        if (anchor == focus)
        {
            // No selection: just insert the open + close tags at the caret.
            inputField.text = text.Insert(anchor, openTag + closeTag);
            // With no selection the caret ends between the tags, e.g. at 3 for "<b>", so typing
            // lands inside the bold run.
            inputField.caretPosition = anchor + openTag.Length;
        }
        else
        {
            string before = text.Substring(0, anchor);
            string selected = text.Substring(anchor, focus - anchor);
            string after = text.Substring(focus);

            string wrapped = openTag + selected + closeTag;
            inputField.text = before + wrapped + after;
            // The caret moves after the closing tag, e.g. wrapping "abc" with b leaves it 10
            // characters past anchor.
            inputField.caretPosition = anchor + wrapped.Length;
        }
    }
}
