/*
 * Shows and edits per-tool aligner speeds held by an AlignerSpeedRepository. showPanel loads the
 * stored model into the cells. saveForProjectTapped reads the cells back, clamps them, saves them
 * for the project and hides the panel. setAsDefaultTapped, when its feature flag is on, sends the
 * same values to DoctorSpeedDefaults and briefly swaps the button label for a result message using
 * a coroutine. That coroutine, showSetAsDefaultFeedback and OnDisable share setAsDefaultFeedbackCo
 * and setAsDefaultOriginalText so the label always gets its original text back.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Controller for settings panel with the aligner tool speeds.
/// </summary>
public class SettingsPanelController : MonoBehaviour
{
    /// <summary>
    /// Bounds applied in getSpeedModelFromPanel: an entered 25 is stored as 10, and an entered 0 or
    /// negative value as 0.001.
    /// </summary>
    const float MINIMAL_SPEED = 0.001f;
    const float MAXIMAL_SPEED = 10f;

    [Header("Public properties")]
    public AlignerSpeedRepository alignerSpeedRepository;
    public JawModelInitializer jawModelInitializer;

    [Header("Public UI properties")]
    public List<AlignerControlSpeedCellController> alignersSpeedCellControllers;

    [Header("§33 Set as default (volitelné — auto-find podle jména)")]
    public TMP_Text setAsDefaultButtonText;

    /// <summary>
    /// Non-null only while a feedback routine is running; used to restart it and by OnDisable to
    /// detect an interrupted one.
    /// </summary>
    Coroutine setAsDefaultFeedbackCo;
    /// <summary>
    /// Label text captured before the feedback message replaced it; reset to null once restored.
    /// </summary>
    string setAsDefaultOriginalText;

    void Awake()
    {
        // Replaces any Inspector-assigned list; the default overload skips inactive children, so
        // cells inactive at Awake are not included.
        AlignerControlSpeedCellController[] alignerSpeedControllers = this.GetComponentsInChildren<AlignerControlSpeedCellController>();
        alignersSpeedCellControllers = new List<AlignerControlSpeedCellController>(alignerSpeedControllers);
    }

    public void showPanel()
    {
        this.gameObject.SetActive(true);
        // Cells are refilled from the repository on every show, so edits left unsaved when
        // closeTapped hid the panel are discarded.
        setAlignersCellSpeeds(alignerSpeedRepository.getAlignerSpeed());
    }

    public void closeTapped()
    {
        this.gameObject.SetActive(false);
    }

    public void saveForProjectTapped()
    {
        alignerSpeedRepository.saveProjectSpeed(getSpeedModelFromPanel());
        // Re-reads the stored model so the cells show the values as saved, e.g. clamped to 10
        // rather than the typed 25.
        setAlignersCellSpeeds(alignerSpeedRepository.getAlignerSpeed());
        this.gameObject.SetActive(false);
    }

    /// <summary>
    /// §33 Set as Default — uloží hodnoty z panelu jako výchozí rychlosti
    /// (dashboard + lokální cache, bez cloudu jen lokálně).
    /// </summary>
    public async void setAsDefaultTapped()
    {
        // With the flag off the tap does nothing, not even feedback.
        if (!TeldezoFeatureFlags.DoctorSpeedDefaults) return;
        bool cloudOk = await DoctorSpeedDefaults.SaveAsDefaultAsync(getSpeedModelFromPanel());
        Debug.Log("[speed-defaults] Set as default: " + (cloudOk ? "uloženo (dashboard + cache)" : "uloženo LOKÁLNĚ (cloud nedostupný)"));
        // A false result still ends in "Saved locally"; if the panel closed during the await,
        // showSetAsDefaultFeedback returns without feedback.
        showSetAsDefaultFeedback(cloudOk ? "Saved!" : "Saved locally");
    }

    /// <summary>
    /// Per-button lokální feedback (nerušívé — žádný modal) — "Saved!" na 2 s.
    /// </summary>
    void showSetAsDefaultFeedback(string message)
    {
        TMP_Text label = setAsDefaultButtonText != null ? setAsDefaultButtonText : findSetAsDefaultLabel();
        // Unity cannot start a coroutine on an inactive GameObject, so feedback is skipped while
        // the panel is hidden.
        if (label == null || !gameObject.activeInHierarchy) return;

        // Restartovat případný běžící feedback, aby se neuchovával stale text.
        if (setAsDefaultFeedbackCo != null)
        {
            StopCoroutine(setAsDefaultFeedbackCo);
            // Restoring before restarting matters: the new routine captures label.text as the
            // original, so otherwise "Saved!" would become the remembered text and stay on the
            // button.
            if (setAsDefaultOriginalText != null) label.text = setAsDefaultOriginalText;
        }
        setAsDefaultFeedbackCo = StartCoroutine(setAsDefaultFeedbackRoutine(label, message));
    }

    /// <summary>
    /// Searches inactive children too and takes the first TMP_Text whose direct parent is named
    /// exactly "SetAsDefaultButton"; the match is cached in setAsDefaultButtonText so later calls
    /// skip the search.
    /// </summary>
    TMP_Text findSetAsDefaultLabel()
    {
        // Label je parented pod SetAsDefaultButton GO (TMP_Text child).
        foreach (TMP_Text t in GetComponentsInChildren<TMP_Text>(true))
        {
            var parent = t.transform.parent;
            if (parent != null && parent.name == "SetAsDefaultButton")
            {
                setAsDefaultButtonText = t;
                return t;
            }
        }
        return null;
    }

    IEnumerator setAsDefaultFeedbackRoutine(TMP_Text label, string message)
    {
        setAsDefaultOriginalText = label.text;
        label.text = message;
        // WaitForSeconds uses scaled time, so the message stays longer than 2 s if Time.timeScale
        // is below 1.
        yield return new WaitForSeconds(2f);
        label.text = setAsDefaultOriginalText;
        setAsDefaultOriginalText = null;
        setAsDefaultFeedbackCo = null;
    }

    void OnDisable()
    {
        // Panel se zavře mid-feedback → vrátit původní text (jinak by zůstal stale v labelu).
        if (setAsDefaultFeedbackCo != null)
        {
            // Unity stops coroutines when the object is deactivated, so the routine's restoring
            // lines never run; this handler restores the label instead, using the same cached
            // label the feedback was shown on.
            setAsDefaultFeedbackCo = null;
            if (setAsDefaultButtonText != null && setAsDefaultOriginalText != null)
            {
                setAsDefaultButtonText.text = setAsDefaultOriginalText;
                setAsDefaultOriginalText = null;
            }
        }
    }

    /// <summary>
    /// Set speed values into the cells from restored values.
    /// </summary>
    /// <param name="speedModel"></param>
    void setAlignersCellSpeeds(AlignerSpeedModel speedModel)
    {
        // Each cell receives the model value matching its toolType.
        foreach (var cellController in alignersSpeedCellControllers)
        {
            float speed = 0;
            switch(cellController.toolType)
            {

                case TeethTool.RIGHT_LEFT:
                    speed = speedModel.rightLeftSpeed;
                    break;

                case TeethTool.IN_OUT:
                    speed = speedModel.inOutSpeed;
                    break;

                case TeethTool.UP_DOWN:
                    speed = speedModel.updownSpeed;
                    break;

                case TeethTool.ROTATION:
                    speed = speedModel.rotationSpeed;
                    break;

                case TeethTool.INCLINATION:
                    speed = speedModel.inclinationSpeed;
                    break;

                case TeethTool.TORQUE:
                    speed = speedModel.torqueSpeed;
                    break;

                // An unmapped tool type leaves speed at 0, and that 0 is still passed to the cell.
                default:
                    Debug.LogWarning("Action undefined for " + cellController.toolType.ToString());
                    break;
            }
            cellController.saveDefaultSpeed(speed);
        }
    }

    /// <summary>
    /// Get speed values from cells.
    /// </summary>
    /// <returns></returns>
    AlignerSpeedModel getSpeedModelFromPanel()
    {
        // Starts from the stored model, so tools without a cell or with invalid input keep their
        // stored speed.
        AlignerSpeedModel speedModel = alignerSpeedRepository.getAlignerSpeed();
        foreach (var cellController in alignersSpeedCellControllers)
        {
            float? speedOpt = cellController.getSpeed();
            // Null, NaN or infinite input is skipped rather than clamped.
            if (speedOpt != null && float.IsFinite(speedOpt.Value))
            {
                float curValue = Mathf.Clamp(speedOpt ?? 0, MINIMAL_SPEED, MAXIMAL_SPEED);
                switch(cellController.toolType)
                {

                    case TeethTool.RIGHT_LEFT:
                        speedModel.rightLeftSpeed = curValue;
                        break;

                    case TeethTool.IN_OUT:
                        speedModel.inOutSpeed = curValue;
                        break;

                    case TeethTool.UP_DOWN:
                        speedModel.updownSpeed = curValue;
                        break;

                    case TeethTool.ROTATION:
                        speedModel.rotationSpeed = curValue;
                        break;

                    case TeethTool.INCLINATION:
                        speedModel.inclinationSpeed = curValue;
                        break;

                    case TeethTool.TORQUE:
                        speedModel.torqueSpeed = curValue;
                        break;

                    default:
                        Debug.LogWarning("Action undefined for " + cellController.toolType.ToString());
                        break;
                }
            }
        }
        return speedModel;
    }
}
