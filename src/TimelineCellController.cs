/*
 * Renders one step of a timeline as a cell and routes the user's actions on it back to the
 * timeline. setModel stores the step model and the owning TimelineController, then fills in the
 * index label, the conflict marker and the colors of the upper and lower boxes, with refinement
 * boundaries overriding those colors. Every tap handler forwards the model's index to the
 * controller, which does the actual editing. setModel has to run before any handler, since they
 * all dereference model and timelineController. TimelineStepModel is the per-step data, and
 * setCollisionSeverity writes back into it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TimelineCellController : MonoBehaviour, SelectableCell
{
    public TMP_Text indexText;
    public TMP_Text conflictText;
    public ImageColorStyle selectedBackground;
    public ImageColorStyle topBox;
    public ImageColorStyle bottomBox;

    private TimelineController timelineController;
    private TimelineStepModel model;
    private bool isSelected;

    /// <summary>
    /// Besides the yellow or transparent background, the stored isSelected flag is what the
    /// long-tap and right-click handlers check before opening the context panel.
    /// </summary>
    public void setSelected(bool selected)
    {
        isSelected = selected;
        if (selected)
        {
            selectedBackground.setColor(TeldezoColor.ALIGNER_YELLOW);
        } else
        {
            selectedBackground.setColor(TeldezoColor.TRANSPARENT);
        }
    }

    public void setModel(TimelineStepModel model, TimelineController timelineController)
    {
        this.model = model;
        this.timelineController = timelineController;
        indexText.text = model.index.ToString();
        // Box colors are set from the step types and eras first, so the refinement branch below
        // can overwrite them.
        setCollisionSeverity(model.collisionSeverity);
        setBoxColor(topBox, model.upperStepType, model.upperEra);
        setBoxColor(bottomBox, model.lowerStepType, model.lowerEra);

        if (model.isRefinementBoundary)
        {
            // The comparison is simply true when boundaryHasNewModel is true, choosing the
            // new-model color, and the original color otherwise; that color then tints both boxes
            // and the index label.
            Color refinementColor = model.boundaryHasNewModel != false ? TeldezoNativeColors.refinementNewModel : TeldezoNativeColors.refinementOriginal;
            topBox?.setColorDirect(refinementColor);
            bottomBox?.setColorDirect(refinementColor);
            if (indexText != null)
            {
                // A refinement boundary shows its index with a superscript R suffix, e.g. index 7
                // reads "7ᴿ".
                indexText.text = model.index.ToString() + "ᴿ";
                indexText.color = refinementColor;
            }
        }
    }

    /// Apply a collision severity to the label. Red "!" for severe, orange
    /// "!" for minor, hidden for none. The label's visibility is only
    /// changed when it differs from the wanted state.
    public void setCollisionSeverity(CollisionSeverity severity)
    {
        if (model != null)
        {
            // Writing the severity back keeps the model in step with the label when this is called
            // later from outside setModel.
            model.collisionSeverity = severity;
        }
        if (conflictText == null) { return; }
        bool show = severity != CollisionSeverity.None;
        if (conflictText.gameObject.activeSelf != show)
        {
            conflictText.gameObject.SetActive(show);
        }
        if (!show) { return; }
        conflictText.text = "!";
        // Red (#FF3B30) for severe, orange (#FF9500) for minor.
        conflictText.color = severity == CollisionSeverity.Severe
            ? new Color32(0xFF, 0x3B, 0x30, 0xFF)
            : new Color32(0xFF, 0x95, 0x00, 0xFF);
    }

    /// <summary>
    /// The cell passes itself along with its index, so the controller can tell which cell to mark
    /// as selected.
    /// </summary>
    public void cellTapped()
    {
        timelineController.pointSelected(this, model.index);
    }

    /// <summary>
    /// A long tap only opens the context panel on a cell that is already selected, so a first tap
    /// selects and a later long tap acts.
    /// </summary>
    public void cellLongTappedd()
    {
        if (!isSelected) { return;};
        showContextPanel();
    }
    public void cellRightClickTapped()
    {
        // Right-click follows the same rule as a long tap.
        if (!isSelected) { return; };
        showContextPanel();
    }


    public void deleteUpperGoalTapped()
    {
        timelineController.deleteUpperGoalTapped(model.index);
    }
    public void deleteLowerGoalTapped()
    {
        timelineController.deleteLowerGoalTapped(model.index);
    }
    public void setLowerGoalTapped() {
        timelineController.setLowerGoalTapped(model.index);
    }
    public void setUpperGoalTapped() {
        timelineController.setUpperGoalTapped(model.index);
    }

    public void addRefinementTapped()
    {
        timelineController.addRefinementTapped(model.index);
    }

    public void removeRefinementTapped()
    {
        timelineController.removeRefinementTapped(model.index);
    }

    // Extend actions
    public void extendUpperGoalLeftTapped()
    {
        timelineController.extendUpperGoalLeftTapped(model.index);
    }
    public void extendUpperGoalRightTapped()
    {
        timelineController.extendUpperGoalRightTapped(model.index);
    }
    public void extendLowerGoalLeftTapped()
    {
        timelineController.extendLowerGoalLeftTapped(model.index);
    }
    public void extendLowerGoalRightTapped()
    {
        timelineController.extendLowerGoalRightTapped(model.index);
    }

    /// <summary>
    /// Frozen grey wins only for halves that carry a movement or a single goal. For example, a
    /// Frozen goal turns grey, while a Frozen doubleGoal still goes blue and a Frozen noStep keeps
    /// its current color.
    /// </summary>
    private void setBoxColor(ImageColorStyle box, TimelineStepType type, TimelineStepEra era = TimelineStepEra.Normal)
    {
        // Frozen half takes precedence over movement colors.
        if (era == TimelineStepEra.Frozen && type != TimelineStepType.noStep && type != TimelineStepType.doubleGoal)
        {
            box.setColor(TeldezoColor.GREY_FROZEN);
            return;
        }
        setBoxColorInner(box, type);
    }

    private void setBoxColorInner(ImageColorStyle box, TimelineStepType type)
    {
        switch (type)
        {
            case TimelineStepType.countedMovement:
                box.setColor(TeldezoColor.BACKGROUND_OPAQUE);
                break;
            case TimelineStepType.noMovement:
                // Grey fill makes "this half has no event" read at a glance.
                box.setColor(TeldezoColor.GREY_BORDER);
                break;
            case TimelineStepType.goal:
                box.setColor(TeldezoColor.BLUE_HIGHLIGHT);
                break;
            case TimelineStepType.doubleGoal:
                box.setColor(TeldezoColor.BLUE_SELECTED);
                break;
            // noStep and any other unlisted type end up here.
            default:
                // Leave the box's current color alone.
                break;
        }
    }



    /// <summary>
    /// The model goes along with the cell so the controller can build the panel's options for this
    /// step.
    /// </summary>
    private void showContextPanel() {
        timelineController.showContentPanel(this, model);
    }
}

/// <summary>
/// Plain data for one timeline step. Neither constructor sets the era or refinement fields, so they
/// keep their default values unless assigned afterwards.
/// </summary>
public class TimelineStepModel {
    public int index;
    public TimelineStepType upperStepType;
    public TimelineStepType lowerStepType;
    public TimelineStepEra upperEra;
    public TimelineStepEra lowerEra;
    public bool isRefinementBoundary;
    public bool boundaryHasNewModel;
    public bool hasColision;
    public CollisionSeverity collisionSeverity;

    // Constructor that takes a bool — maps true -> Warning, false -> None.
    public TimelineStepModel(int index, TimelineStepType upperStepType, TimelineStepType lowerStepType, bool hasColision)
        : this(index, upperStepType, lowerStepType, hasColision, hasColision ? CollisionSeverity.Warning : CollisionSeverity.None)
    {
    }

    /// <summary>
    /// Both the flag and the severity are stored as given, so a caller can pass a severity that
    /// disagrees with hasColision.
    /// </summary>
    public TimelineStepModel(int index, TimelineStepType upperStepType, TimelineStepType lowerStepType, bool hasColision, CollisionSeverity collisionSeverity)
    {
        this.index = index;
        this.upperStepType = upperStepType;
        this.lowerStepType = lowerStepType;
        this.hasColision = hasColision;
        this.collisionSeverity = collisionSeverity;
    }
}
