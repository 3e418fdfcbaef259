/*
 * Drives the milling-outline settings UI: the base dropdown, the distance slider and the contour
 * slider. Each setter updates the label, the slider and the align stage controller, stores the
 * value in the print settings, and then triggers recalculateMillingOutline. When enabled,
 * initializeAndGenerate restores the saved base id and offsets. It pushes them to the align stage
 * only when the trimming machine is enabled; otherwise it just shows values in the UI.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class MillingSettingsController: MonoBehaviour
{
    public StateManager stateManager;

    public TMP_Dropdown millingBaseSelector;

    public TextMeshProUGUI millingDistanceLabel;
    public TextMeshProUGUI millingContoursLabel;

    public Slider distanceSlider;

    public Slider contourSlider;

    public PrintSettingsRepository printSettingsRepository;


    private void OnEnable()
    {
        initializeAndGenerate();

    }

    public void initializeAndGenerate()
    {
        if (stateManager == null)
        {
            // Missing inspector references are looked up in the scene. If either is still missing,
            // initialization stops before any option or setting is touched.
            this.stateManager = GameObject.FindObjectOfType<StateManager>();
        }
        if (printSettingsRepository == null)
        {
            this.printSettingsRepository = GameObject.FindObjectOfType<PrintSettingsRepository>();
        }
        if (this.stateManager == null || this.printSettingsRepository == null)
        {
            return; // Cannot init: missing repository or state manager needed for recalculation SC-20252
        }
        this.refreshDropdownOptions();

        // Resolve dropdown index from the persisted base id. When the id is
        // not in the current dropdown list, fall back to the first entry;
        // without a persisted id, use the T120 default.
        string persistedId = this.printSettingsRepository.printSettings.millingOutlineBaseId;
        int matchedIndex = 0;
        if (!string.IsNullOrEmpty(persistedId))
        {
            int found = JawBasesDefinitions.instance.getDefinitionIndexById(persistedId);
            if (found >= 0)
            {
                matchedIndex = found;
            }
        }
        else
        {
            // With no saved id, the first standard definition whose id or name contains "t120",
            // compared case-insensitively, is chosen. If none matches, index 0 is used.
            matchedIndex = this.findDefaultIndex("t120");
            JawBaseDefinition[] standards = JawBasesDefinitions.instance.getStandardDefinitions();
            if (matchedIndex >= 0 && matchedIndex < standards.Length)
            {
                persistedId = standards[matchedIndex].id;
            }
        }
        this.millingBaseSelector.SetValueWithoutNotify(matchedIndex);
        // The resolved id is written back, so a first run stores the default base. Null is stored
        // as an empty string.
        this.printSettingsRepository.printSettings.millingOutlineBaseId = persistedId ?? "";

        // Gate the actual milling-outline recalculation behind the trimming
        // machine toggle. While off, keep the selector/slider defaults visible
        // in the UI but let the stored values stay intact. SC-20252
        if (this.printSettingsRepository.printSettings.trimmingMachineEnabled)
        {
            this.stateManager.alignStageController.setMillingBase(persistedId ?? "");
            // The distance and contour setters each call recalculateMillingOutline, so enabling
            // recalculates the outline twice.
            this.setMillingDistance(this.printSettingsRepository.printSettings.millingOutlineOffset);
            this.setMillingContours(this.printSettingsRepository.printSettings.millingOutlineContourOffset);
        }
        else
        {
            // Show the defaults in the sliders/labels without triggering
            // recalculateMillingOutline. setMillingDistance would force a
            // recalculation.
            this.distanceSlider.SetValueWithoutNotify(0.0f);
            // The distance is shown as 0 here, while the contour slider shows the stored value.
            // Neither value is written back to the settings.
            this.millingDistanceLabel.text = "0 mm";
            this.contourSlider.SetValueWithoutNotify(this.printSettingsRepository.printSettings.millingOutlineContourOffset);
            this.millingContoursLabel.text = printSettingsRepository.printSettings.millingOutlineContourOffset.ToString("0.##") + " mm";
        }
    }

    private void refreshDropdownOptions()
    {
        JawBaseDefinition[] standardDefinitions = JawBasesDefinitions.instance.getStandardDefinitions();
        // Options are rebuilt in the order of getStandardDefinitions, so a dropdown index is an
        // index into that array.
        this.millingBaseSelector.ClearOptions();
        List<string> newOptions = new List<string>();

        foreach (JawBaseDefinition definition in standardDefinitions)
        {
            newOptions.Add(definition.name);
        }

        this.millingBaseSelector.AddOptions(newOptions);
    }

    private int findDefaultIndex(string search)
    {
        JawBaseDefinition[] standardDefinitions = JawBasesDefinitions.instance.getStandardDefinitions();
        for (int i = 0; i < standardDefinitions.Length; i++)
        {
            if (standardDefinitions[i].id.ToLower().Contains(search.ToLower())
                || standardDefinitions[i].name.ToLower().Contains(search.ToLower()))
            {
                return i;
            }
        }
        return 0;
    }

    public void setMillingBase(Int32 index)
    {
        string millingBaseSelected = "";

        JawBaseDefinition[] standardDefinitions = JawBasesDefinitions.instance.getStandardDefinitions();
        if (index >= 0 && index < standardDefinitions.Length)
        {
            // An index outside the standard list selects an empty id, which is both sent to the
            // align stage and saved.
            millingBaseSelected = standardDefinitions[index].id;
        }

        this.stateManager.alignStageController.setMillingBase(millingBaseSelected);
        this.printSettingsRepository.printSettings.millingOutlineBaseId = millingBaseSelected;
    }

    public void setSelectedMillingBaseSelector(int index)
    {
        millingBaseSelector.SetValueWithoutNotify(index);
    }

    public void setMillingDistance(float distance)
    {
        // "0.##" keeps at most two decimals and drops trailing zeros. For example, 1.234 shows as
        // "1.23 mm" and 2 shows as "2 mm".
        this.millingDistanceLabel.text = distance.ToString("0.##") + " mm";
        this.stateManager.alignStageController.setMillingDistance(distance);
        this.printSettingsRepository.printSettings.millingOutlineOffset = distance;
        // SetValueWithoutNotify moves the slider without firing its change event.
        this.distanceSlider.SetValueWithoutNotify(distance);
        this.stateManager.alignStageController.recalculateMillingOutline();
    }

    /**
     * Recompute the milling outline without changing its parameters.
     */
    public void recalculateMillingOutline()
    {
        this.stateManager.alignStageController.recalculateMillingOutline();
    }

    public void setMillingContours(float distance)
    {
        this.millingContoursLabel.text = distance.ToString("0.##") + " mm";
        this.stateManager.alignStageController.setMillingContours(distance);
        this.printSettingsRepository.printSettings.millingOutlineContourOffset = distance;
        this.contourSlider.SetValueWithoutNotify(distance);
        this.stateManager.alignStageController.recalculateMillingOutline();
    }
}
