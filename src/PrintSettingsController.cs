/*
 * Connects the print-settings panel to the shared PrintSettings object in PrintSettingsRepository
 * and to every model handler of jawModelInitializer. On enable, stored values are pushed into the
 * switches, the slider and the label. Afterwards each switch callback passes a state index (0 off,
 * 1 on) to a *BySwitch method, which writes the matching field and then applies it to the jaw
 * bases. Orientation and filling changes both end in updateBaseModelBySettings, while the trimming
 * and name toggles act on milling bases and name letters directly.
 */
using Lean.Gui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PrintSettingsController: MonoBehaviour
{
    [Header("Public properties")]
    public JawModelInitializer jawModelInitializer;
    public PrintSettingsRepository printSettingsRepository;

    [Header("Public UI properties")]
    public TextMeshProUGUI conesAngleTextValue;
    public Slider conesAngleSlider;
    public GameObject conesAngleContainer;
    public LeanSwitch verticalPrintSwitch;
    public LeanSwitch hollowBaseSwitch;
    public LeanSwitch printPreciseSwitch;
    public LeanSwitch wingsSwitch;
    public LeanSwitch trimSwitch;
    public LeanSwitch nameSwitch;

    [Header("Wings")]
    public WingsManager wingsManager;
    public GameObject wingsContainer;

    [Header("Trimming")]
    public GameObject trimmingContainer;
    public MillingSettingsController millingSettingsController;

    /// <summary>
    /// Runs each time the panel is activated, so values changed in printSettings while it was
    /// hidden, for example by loadFromVis, show up when it reopens.
    /// </summary>
    private void OnEnable()
    {
        Debug.Log("On Enable PrintSettingsController");
        updateUIBasedOnSettings();
    }

    private void updateUIBasedOnSettings()
    {
        // Index 1 means on and 0 off, the same convention the *BySwitch handlers read; the
        // null-conditional skips switches left unassigned in the inspector.
        printPreciseSwitch?.Switch(this.printSettingsRepository.printSettings.preciseExportEnabled ? 1 : 0, true);
        hollowBaseSwitch?.Switch(this.printSettingsRepository.printSettings.hollowBaseEnabled ? 1 : 0, true);
        verticalPrintSwitch?.Switch(this.printSettingsRepository.printSettings.verticalPrintEnabled ? 1 : 0, true);

        // Ensure TRIMMING row is visible (not tied to dynamic licensing)
        if (this.trimSwitch != null)
        {
            this.trimSwitch.gameObject.SetActive(true);
            if (this.trimSwitch.transform.parent != null)
            {
                // A child only shows when its parent is active too, so the parent row is enabled
                // as well.
                this.trimSwitch.transform.parent.gameObject.SetActive(true);
            }
            Debug.Log($"[PrintSettingsController] Trimming GO active: {this.trimSwitch.gameObject.activeSelf}, parent active: {this.trimSwitch.transform.parent?.gameObject.activeSelf}");
        }

        // Restore trimming switch and container visibility from saved setting
        bool trimEnabled = this.printSettingsRepository.printSettings.trimmingMachineEnabled;
        // Only the switch and the container are restored here; the milling generation and gizmo
        // steps of setTrimmingBySwitch are not run from this path.
        this.trimSwitch?.Switch(trimEnabled ? 1 : 0, true);
        if (this.trimmingContainer != null)
        {
            this.trimmingContainer.SetActive(trimEnabled);
        }

        // Restore name switch from saved setting.
        bool nameEnabled = this.printSettingsRepository.printSettings.nameEnabled;
        this.nameSwitch?.Switch(nameEnabled ? 1 : 0, true);
        // Letter visibility is pushed straight to every jaw base so the models match the stored
        // flag, not just the switch.
        applyNameEnabled(nameEnabled);

        if (conesAngleContainer != null)
        {
            conesAngleContainer.SetActive(false);
        }
        // conesAngleSlider and conesAngleTextValue are used without null checks, so both must be
        // assigned. When vertical print is on, setVerticalPrintAngle then rotates every base to
        // the stored angle and fills the label; for example, 15 gives "15°".
        conesAngleSlider.interactable = false;
        conesAngleSlider.SetValueWithoutNotify(printSettingsRepository.printSettings.verticalPrintAngle);
        conesAngleTextValue.text = "";
        if (this.printSettingsRepository.printSettings.verticalPrintEnabled)
        {
            this.setVerticalPrintAngle(this.printSettingsRepository.printSettings.verticalPrintAngle);
        }
    }

    /// <summary>
    /// The flag is cleared before rebuilding because updateBaseModelBySettings reads the flags to
    /// pick each mesh.
    /// </summary>
    public void setHorizontalPrint()
    {
        this.conesAngleSlider.interactable = false;
        this.printSettingsRepository.printSettings.verticalPrintEnabled = false;

        this.updateBaseModelBySettings();
    }

    public void setVerticalPrint()
    {
        this.conesAngleSlider.interactable = true;
        this.printSettingsRepository.printSettings.verticalPrintEnabled = true;

        this.updateBaseModelBySettings();
    }

    /// <summary>
    /// Rotation is applied only while vertical print is on, yet the angle is stored and shown
    /// either way, so saveToVis still writes it. SetValueWithoutNotify moves the slider without
    /// raising onValueChanged. Example: 20 sets each jawBase.verticalBaseAngle to 20, rotates the
    /// base and shows "20°".
    /// </summary>
    public void setVerticalPrintAngle(float angle)
    {

        this.jawModelInitializer.modelHandlers.ForEach(
            mh =>
            {
                if (printSettingsRepository.printSettings.verticalPrintEnabled)
                {
                    mh.jawBase.verticalBaseAngle = angle;
                    mh.jawBase.rotateVerticalPrintBase();
                }
            }
        );

        conesAngleSlider.SetValueWithoutNotify(angle);
        conesAngleTextValue.text = $"{angle}°";
        this.printSettingsRepository.printSettings.verticalPrintAngle = angle;

    }

    /// <summary>
    /// Only hollowBaseEnabled changes; updateBaseModelBySettings combines it with the orientation
    /// flag.
    /// </summary>
    public void setSolidBase()
    {
        this.printSettingsRepository.printSettings.hollowBaseEnabled = false;
        this.updateBaseModelBySettings();
    }
    public void setHollowBase()
    {
        this.printSettingsRepository.printSettings.hollowBaseEnabled = true;
        this.updateBaseModelBySettings();
    }

    /// <summary>
    /// performRepairOnExport is static on ExportJawsManager, so the choice affects every export;
    /// the stored flag is what saveToVis persists.
    /// </summary>
    public void setAccurateExport()
    {
        ExportJawsManager.performRepairOnExport = true;
        this.printSettingsRepository.printSettings.preciseExportEnabled = true;
    }

    public void setFastExport()
    {
        ExportJawsManager.performRepairOnExport = false;
        this.printSettingsRepository.printSettings.preciseExportEnabled = false;

    }
    /// <summary>
    /// State 0 selects horizontal and 1 vertical; any other value changes nothing. The filling and
    /// accuracy handlers below follow the same 0/1 rule.
    /// </summary>
    public void setOrientationBySwitch(int orientationValue)
    {
        switch (orientationValue)
        {
            case 0:
                this.setHorizontalPrint();
                break;
            case 1:
                this.setVerticalPrint();
                break;
        }
    }

    public void setFillingBySwitch(int fillingValue)
    {
        switch (fillingValue)
        {
            case 0:
                this.setSolidBase();
                break;
            case 1:
                this.setHollowBase();
                break;
        }
    }

    public void setAccuracyBySwitch(int accuracyValue)
    {
        switch (accuracyValue)
        {
            case 0:
                this.setFastExport();
                break;
            case 1:
                this.setAccurateExport();
                break;
        }
    }

    /// <summary>
    /// Any value other than 1 turns wings off; if wingsManager is unassigned, only the stored flag
    /// changes.
    /// </summary>
    public void setWingsBySwitch(int wingsValue)
    {
        bool wingsEnabled = wingsValue == 1;
        printSettingsRepository.printSettings.wingsEnabled = wingsEnabled;
        wingsManager?.setWingsEnabled(wingsEnabled);
    }

    public void setNameBySwitch(int nameValue)
    {
        bool nameEnabled = nameValue == 1;
        printSettingsRepository.printSettings.nameEnabled = nameEnabled;
        applyNameEnabled(nameEnabled);
    }

    /// <summary>
    /// Handlers without a jaw base or lettersWithBase are skipped. Turning the name off only hides
    /// the letters. Turning it on also repositions them: they are reprojected onto the deformed gum
    /// when NameRespectsPrintSetting is set and the handler uses the closed deformable gum;
    /// otherwise the block position is refreshed.
    /// </summary>
    private void applyNameEnabled(bool on)
    {
        if (jawModelInitializer == null || jawModelInitializer.modelHandlers == null) return;
        foreach (var mh in jawModelInitializer.modelHandlers)
        {
            if (mh == null || mh.jawBase == null || mh.jawBase.lettersWithBase == null) continue;
            mh.jawBase.lettersWithBase.SetActive(on);
            if (on) {
                if (TeldezoFeatureFlags.NameRespectsPrintSetting && mh.usesClosedDeformableGum) {
                    mh.jawBase.reprojectNameAfterDeform();
                } else {
                    mh.jawBase.refreshNameBlockPosition();
                }
            }
        }
    }

    /// <summary>
    /// Any value other than 1 disables trimming. Enabling regenerates through
    /// millingSettingsController, then shows gizmos only on milling bases active in the hierarchy.
    /// Disabling empties each milling base's mesh and deactivates it.
    /// </summary>
    public void setTrimmingBySwitch(int trimValue)
    {
        bool enabled = trimValue == 1;

        printSettingsRepository.printSettings.trimmingMachineEnabled = enabled;

        if (trimmingContainer != null)
        {
            trimmingContainer.SetActive(enabled);
        }

        if (enabled)
        {
            // Reinitialize shared trimming controller with current values
            if (millingSettingsController != null)
            {
                millingSettingsController.initializeAndGenerate();
            }

            // Show milling base on all jaw models and show gizmo
            if (jawModelInitializer != null)
            {
                foreach (var mh in jawModelInitializer.modelHandlers)
                {
                    var jawComposite = mh.GetComponent<JawComposite>();
                    if (jawComposite != null && jawComposite.millingBaseGO != null && jawComposite.millingBaseGO.activeInHierarchy)
                    {
                        var millingBase = jawComposite.millingBaseGO.GetComponent<MillingBaseController>();
                        if (millingBase != null) millingBase.showGizmoControls();
                    }
                }
            }
        }
        else
        {
            // Clear trimming mesh so it actually disappears
            if (jawModelInitializer != null)
            {
                foreach (var mh in jawModelInitializer.modelHandlers)
                {
                    var jawComposite = mh.GetComponent<JawComposite>();
                    if (jawComposite != null && jawComposite.millingBaseGO != null)
                    {
                        var meshFilter = jawComposite.millingBaseGO.GetComponent<MeshFilter>();
                        if (meshFilter != null) meshFilter.mesh = null;
                        jawComposite.millingBaseGO.SetActive(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Picks one of four meshes per handler. Vertical with hollow uses
    /// hollowVerticalPrintJawBaseMesh, vertical with solid uses verticalPrintJawBaseMesh,
    /// horizontal with hollow uses hollowJawBaseMesh, and horizontal with solid uses jawBaseMesh.
    /// Only the vertical cases set verticalPrintUsesHollow and rotate the base.
    /// </summary>
    private void updateBaseModelBySettings()
    {
        this.jawModelInitializer.modelHandlers.ForEach(mh =>
        {
            // Closed-deformable JawBaseManager is the single source
            // of truth for the gum mesh. Skip legacy jawBaseMesh swaps which
            // would fight the JawBaseManager LateUpdate.
            if (mh != null && mh.usesClosedDeformableGum) return;
            if (mh != null)
            {
                // Propagate vertical print setting to JawBase
                mh.jawBase.usesVerticalBase = printSettingsRepository.printSettings.verticalPrintEnabled;

                if (printSettingsRepository.printSettings.verticalPrintEnabled && printSettingsRepository.printSettings.hollowBaseEnabled)
                {
                    mh.jawBase.usedJawBaseMesh = mh.jawBase.hollowVerticalPrintJawBaseMesh;
                    mh.jawBase.verticalPrintUsesHollow = true;
                    mh.jawBase.rotateVerticalPrintBase();
                }
                else if (printSettingsRepository.printSettings.verticalPrintEnabled && !printSettingsRepository.printSettings.hollowBaseEnabled)
                {
                    mh.jawBase.usedJawBaseMesh = mh.jawBase.verticalPrintJawBaseMesh;
                    mh.jawBase.verticalPrintUsesHollow = false;
                    mh.jawBase.rotateVerticalPrintBase();
                }
                else if (!printSettingsRepository.printSettings.verticalPrintEnabled && printSettingsRepository.printSettings.hollowBaseEnabled)
                {
                    mh.jawBase.usedJawBaseMesh = mh.jawBase.hollowJawBaseMesh;
                }
                else if (!printSettingsRepository.printSettings.verticalPrintEnabled && !printSettingsRepository.printSettings.hollowBaseEnabled)
                {
                    mh.jawBase.usedJawBaseMesh = mh.jawBase.jawBaseMesh;
                }
            }
            // setGOMesh is called after usedJawBaseMesh has been chosen; closed-deformable
            // handlers return earlier and never reach it.
            mh.jawBase.setGOMesh();
        }
        );
    }
}
