/*
 * Drives how the upper and lower jaw models are drawn and which of seven visibility-mode buttons
 * are offered. refreshAvailableModes decides which buttons to show from whether each jaw's
 * ModelHandler exists, is active and is separated. It falls back to a default mode when the
 * current one is no longer offered. setVisibilityMode highlights the chosen button, makes each jaw
 * opaque, transparent or hidden through setupMH, and cancels align-stage selection on every jaw
 * that is not opaque. setupMH fans one pair of flags out to renderers, colliders, click detectors
 * and materials across the jaw's parts; currentMode and previousWasVisualOnly are the state shared
 * between these paths.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class JawVisibilityController : MonoBehaviour
{
    /// <summary>
    /// One button handler per VisibilityMode; each must be assigned, since setVisibilityMode, the
    /// refresh methods and allHandlers dereference them without a null check.
    /// </summary>
    public JawVisibilityHandler transparentTopNoBottomHandler, opaqueTopNoBottomHandler, opaqueTopTransparentBottomHandler, opaqueTopAndBottomHandler, transparentTopOpaqueBottomHandler, noTopOpaqueBottomHandler, noTopTransparentBottomHandler;
    public JawModelInitializer jawModelInitializer;
    public AlignStageController alignStageController;
    /// <summary>
    /// Mode last passed to setVisibilityMode; it starts as both jaws opaque and is what
    /// reapplyCurrentMode applies again.
    /// </summary>
    private VisibilityMode currentMode = VisibilityMode.OPAQUE_TOP_AND_BOTTOM;
    /// <summary>
    /// Set by the visual-only refresh so that the next full refresh always picks a fresh default
    /// mode instead of keeping the single-button choice.
    /// </summary>
    private bool previousWasVisualOnly = false;
    /// <summary>
    /// Builds a new array on every access, in the same order as the field declaration.
    /// </summary>
    private IEnumerable<JawVisibilityHandler> allHandlers => 
        new[] { transparentTopNoBottomHandler, opaqueTopNoBottomHandler, 
                 opaqueTopTransparentBottomHandler, opaqueTopAndBottomHandler,
                 transparentTopOpaqueBottomHandler, noTopOpaqueBottomHandler, noTopTransparentBottomHandler };
    /// <summary>
    /// Hides every mode button at startup; they only become visible through refreshAvailableModes.
    /// </summary>
    private void Awake()
    {
        hideAllModes();
    }

    /// <summary>
    /// Clears the highlight on all seven buttons first so only the chosen one ends highlighted. A
    /// mode not matched by the switch still updates currentMode but leaves the jaws untouched.
    /// </summary>
    public void setVisibilityMode(VisibilityMode mode)
    {
        disableHighlightAll();
        currentMode = mode;
        // In every case each jaw that ends transparent or hidden has its align-stage selection
        // cancelled, while an opaque jaw keeps it; OPAQUE_TOP_AND_BOTTOM cancels nothing.
        switch (mode)
        {
            case VisibilityMode.TRANSPARENT_TOP_NO_BOTTOM:
                transparentTopNoBottomHandler.setAsActive();
                setJawTransparent(jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.UPPER));
                setJawHidden(jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.LOWER));
                alignStageController.cancelSelection(ModelHandler.ModelJawType.UPPER);
                alignStageController.cancelSelection(ModelHandler.ModelJawType.LOWER); 
                break;
            case VisibilityMode.OPAQUE_TOP_NO_BOTTOM:
                opaqueTopNoBottomHandler.setAsActive();
                setJawOpaque(jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.UPPER));
                setJawHidden(jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.LOWER));
                alignStageController.cancelSelection(ModelHandler.ModelJawType.LOWER);
                break;
            case VisibilityMode.OPAQUE_TOP_TRANSPARENT_BOTTOM:
                opaqueTopTransparentBottomHandler.setAsActive();
                setJawOpaque(jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.UPPER));
                setJawTransparent(jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.LOWER));
                alignStageController.cancelSelection(ModelHandler.ModelJawType.LOWER);
                break;
            case VisibilityMode.OPAQUE_TOP_AND_BOTTOM:
                opaqueTopAndBottomHandler.setAsActive();
                setJawOpaque(jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.UPPER));
                setJawOpaque(jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.LOWER));
                break;
            case VisibilityMode.TRANSPARENT_TOP_OPAQUE_BOTTOM:
                transparentTopOpaqueBottomHandler.setAsActive();
                setJawTransparent(jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.UPPER));
                setJawOpaque(jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.LOWER));
                alignStageController.cancelSelection(ModelHandler.ModelJawType.UPPER);

                break;
            case VisibilityMode.NO_TOP_OPAQUE_BOTTOM:
                noTopOpaqueBottomHandler.setAsActive();
                setJawHidden(jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.UPPER));
                setJawOpaque(jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.LOWER));
                alignStageController.cancelSelection(ModelHandler.ModelJawType.UPPER);
                break;
            case VisibilityMode.NO_TOP_TRANSPARENT_BOTTOM:
                noTopTransparentBottomHandler.setAsActive();
                setJawHidden(jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.UPPER));
                setJawTransparent(jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.LOWER));
                alignStageController.cancelSelection(ModelHandler.ModelJawType.UPPER);
                alignStageController.cancelSelection(ModelHandler.ModelJawType.LOWER);
                break;
        }
    }

    /// <summary>
    /// Runs highlighting, jaw setup and selection cancelling again for the stored mode, so
    /// components that exist now but did not at the last call pick up its settings.
    /// </summary>
    public void reapplyCurrentMode() {
        setVisibilityMode(currentMode);
    }

    /// <summary>
    /// Picks between a single-button layout and the full set of options; both paths may change the
    /// current mode.
    /// </summary>
    public void refreshAvailableModes(bool isVisualSingleModeOnly)
    {
        if (isVisualSingleModeOnly)
        {
            refreshAvailableModesAsVisualOnly();
        }
        else
        {
            refreshAvailableModesWithOptions();
        }
    }
    private void refreshAvailableModesWithOptions()
    {
        // A jaw counts as present when its handler exists and its GameObject is active; saved
        // means isSeparated, which every transparent option for that jaw requires.
        ModelHandler upperMH = jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.UPPER);
        ModelHandler lowerMH = jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.LOWER);
        bool isUpperPresent = upperMH != null && upperMH.gameObject.activeSelf;
        bool isLowerPresent = lowerMH != null && lowerMH.gameObject.activeSelf;
        bool isUpperSaved = upperMH != null && upperMH.isSeparated;
        bool isLowerSaved = lowerMH != null && lowerMH.isSeparated;

        // <-- This logic controls which buttons are shown/hidden

        transparentTopNoBottomHandler.gameObject.SetActive(isUpperPresent && isUpperSaved);
        // Example: upper present and separated, lower present but not separated, shows
        // TRANSPARENT_TOP_NO_BOTTOM, OPAQUE_TOP_NO_BOTTOM, OPAQUE_TOP_AND_BOTTOM,
        // TRANSPARENT_TOP_OPAQUE_BOTTOM and NO_TOP_OPAQUE_BOTTOM, while both transparent-bottom
        // buttons stay hidden.
        opaqueTopNoBottomHandler.gameObject.SetActive(isUpperPresent);
        opaqueTopTransparentBottomHandler.gameObject.SetActive(isUpperPresent && isLowerPresent && isLowerSaved);
        opaqueTopAndBottomHandler.gameObject.SetActive(isUpperPresent && isLowerPresent);
        transparentTopOpaqueBottomHandler.gameObject.SetActive(isLowerPresent && isUpperPresent && isUpperSaved);
        noTopOpaqueBottomHandler.gameObject.SetActive(isLowerPresent);
        noTopTransparentBottomHandler.gameObject.SetActive(isLowerPresent && isLowerSaved);
        // Falls back to a default when the button for the current mode has just been hidden, or
        // when the previous refresh was visual-only, replacing that refresh's single-button
        // choice. Example: in NO_TOP_TRANSPARENT_BOTTOM, the lower jaw losing isSeparated hides
        // that button, so with both jaws present the mode becomes OPAQUE_TOP_AND_BOTTOM.
        if ((currentMode == VisibilityMode.TRANSPARENT_TOP_NO_BOTTOM && !transparentTopNoBottomHandler.gameObject.activeSelf) ||
            (currentMode == VisibilityMode.OPAQUE_TOP_NO_BOTTOM && !opaqueTopNoBottomHandler.gameObject.activeSelf) ||
            (currentMode == VisibilityMode.OPAQUE_TOP_TRANSPARENT_BOTTOM && !opaqueTopTransparentBottomHandler.gameObject.activeSelf) ||
            (currentMode == VisibilityMode.OPAQUE_TOP_AND_BOTTOM && !opaqueTopAndBottomHandler.gameObject.activeSelf) ||
            (currentMode == VisibilityMode.TRANSPARENT_TOP_OPAQUE_BOTTOM && !transparentTopOpaqueBottomHandler.gameObject.activeSelf) ||
            (currentMode == VisibilityMode.NO_TOP_OPAQUE_BOTTOM && !noTopOpaqueBottomHandler.gameObject.activeSelf) ||
            (currentMode == VisibilityMode.NO_TOP_TRANSPARENT_BOTTOM && !noTopTransparentBottomHandler.gameObject.activeSelf) || 
            previousWasVisualOnly)
        {
            resetBestAvailableMode();
        }
        // Cleared only after the check above has consumed it.
        previousWasVisualOnly = false;

    }

    /// <summary>
    /// Chooses an opaque mode in the order both jaws, upper only, lower only, matching the buttons
    /// just made visible; with neither jaw present none of these buttons is active and it throws.
    /// </summary>
    private void resetBestAvailableMode()
    {
        if (opaqueTopAndBottomHandler.gameObject.activeSelf)
        {
            setVisibilityMode(VisibilityMode.OPAQUE_TOP_AND_BOTTOM);
        }
        else if (opaqueTopNoBottomHandler.gameObject.activeSelf)
        {
            setVisibilityMode(VisibilityMode.OPAQUE_TOP_NO_BOTTOM);
        }
        else if (noTopOpaqueBottomHandler.gameObject.activeSelf)
        {
            setVisibilityMode(VisibilityMode.NO_TOP_OPAQUE_BOTTOM);
        }
        else
        {
            throw new Exception("No available jaw to show, this might be a problem");
        }
    }
    /// <summary>
    /// Shows exactly one opaque button matching the jaws that are present and applies its mode.
    /// With neither jaw present every button stays hidden and the current mode is not applied
    /// again, yet the flag is still set.
    /// </summary>
    private void refreshAvailableModesAsVisualOnly()
    {
        ModelHandler upperMH = jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.UPPER);
        ModelHandler lowerMH = jawModelInitializer.getMHByJawType(ModelHandler.ModelJawType.LOWER);
        bool isUpperPresent = upperMH != null && upperMH.gameObject.activeSelf;
        bool isLowerPresent = lowerMH != null && lowerMH.gameObject.activeSelf;

        // Hiding all first means buttons from an earlier full refresh never remain beside the
        // single one.
        hideAllModes();

        if (isUpperPresent && !isLowerPresent)
        {
            opaqueTopNoBottomHandler.gameObject.SetActive(true);
            setVisibilityMode(VisibilityMode.OPAQUE_TOP_NO_BOTTOM);
        } 
        else if (isUpperPresent && isLowerPresent)
        {
            opaqueTopAndBottomHandler.gameObject.SetActive(true);
            setVisibilityMode(VisibilityMode.OPAQUE_TOP_AND_BOTTOM);
        } 
        else if (!isUpperPresent && isLowerPresent) // <-- no top available
        {
            noTopOpaqueBottomHandler.gameObject.SetActive(true);
            setVisibilityMode(VisibilityMode.NO_TOP_OPAQUE_BOTTOM);
        }
        previousWasVisualOnly = true;
    }

    private void hideAllModes()
    {
        foreach (JawVisibilityHandler button in allHandlers)
        {
            button.gameObject.SetActive(false);
        }
    }

    private void disableHighlightAll()
    {
        foreach (JawVisibilityHandler button in allHandlers)
        {
            button.setAsInactive();
        }
    }

    /// <summary>
    /// The three jaw states map to flag pairs: opaque draws everything and allows interaction;
    /// transparent keeps only teeth, attachments and pontics drawn, with transparent materials
    /// preferred; hidden turns everything off.
    /// </summary>
    private void setJawOpaque(ModelHandler mh) { setupMH(mh, true, false); }
    private void setJawTransparent(ModelHandler mh) { setupMH(mh, false, true); }
    private void setJawHidden(ModelHandler mh) { setupMH(mh, false, false); }

    /// <summary>
    /// A null handler is skipped, so a missing jaw can be passed straight from getMHByJawType.
    /// </summary>
    private void setupMH(ModelHandler mh, bool allowRenderAndTouch, bool preferTransparent)
    {
        if (mh == null) return;

        configureGum(mh, allowRenderAndTouch, preferTransparent);
        configureTeeth(mh, allowRenderAndTouch, preferTransparent);

        configureJawBase(mh, allowRenderAndTouch, preferTransparent);
        configureLetters(mh, allowRenderAndTouch, preferTransparent);
        configureCollisions(mh, allowRenderAndTouch, preferTransparent);
        configureClickDetectors(mh, allowRenderAndTouch, preferTransparent);
        configureMaterial(mh, allowRenderAndTouch, preferTransparent);
        configureJawMarginalPositionDisplayer(mh, allowRenderAndTouch, preferTransparent);
        configureVerticalCones(mh, allowRenderAndTouch, preferTransparent);
    }

    /// <summary>
    /// The jaw's own renderer is drawn only when opaque; JawComposite also gets a state:
    /// FULLY_VISIBLE when opaque, TRANSPARENT_TEETH when transparent, HIDDEN otherwise.
    /// </summary>
    private void configureGum(ModelHandler mh, bool allowRenderAndTouch, bool preferTransparent)
    {
        mh.GetComponent<MeshRenderer>().enabled = allowRenderAndTouch;
        JawComposite.VisibilityState state = JawComposite.VisibilityState.HIDDEN;

        if (allowRenderAndTouch)
        {
            state = JawComposite.VisibilityState.FULLY_VISIBLE;
        }
        else if (preferTransparent)
        {
            state = JawComposite.VisibilityState.TRANSPARENT_TEETH;
        }
        mh.GetComponent<JawComposite>().visibilityState = state;
    }

    private void configureTeeth(ModelHandler mh, bool allowRenderAndTouch, bool preferTransparent)
    {
        JawComposite jawComposite = mh.GetComponent<JawComposite>();
        // Pontics are toggled only when their feature flag is on and the jaw has them, and they
        // stay visible in transparent mode.
        if (TeldezoFeatureFlags.Pontics && jawComposite != null && jawComposite.hasPontics)
        {
            jawComposite.ponticSet.setVisible(allowRenderAndTouch || preferTransparent);
        }

        foreach (ToothModel toothModel in mh.GetComponent<JawComposite>().teethModels)
        {
            // A tooth counts as removed only while the ToothRemoval flag is on; a removed tooth
            // stays hidden in every mode and its attachments follow it.
            bool toothRemoved = TeldezoFeatureFlags.ToothRemoval && toothModel.isRemovedNow;
            bool show = !toothRemoved && (allowRenderAndTouch || preferTransparent);
            toothModel.boundModelGO.GetComponent<MeshRenderer>().enabled = show;
            configureAttachments(allowRenderAndTouch, preferTransparent, toothModel, toothRemoved);
        }
    }

    private void configureAttachments(bool allowRenderAndTouch, bool preferTransparent, ToothModel toothModel, bool toothRemoved = false)
    {
        foreach (ToothAttachment attachment in toothModel.attachements)
        {
            // Null entries in the attachment list are skipped.
            if (attachment != null)
                attachment.boundGO.GetComponent<MeshRenderer>().enabled = !toothRemoved && (allowRenderAndTouch || preferTransparent);
        }
    }

    private void configureJawBase(ModelHandler mh, bool allowRenderAndTouch, bool preferTransparent)
    {
        // The jaw base and the whole milling base, including inactive children, their colliders
        // and milling outline spheres, are shown only when opaque, so transparent mode hides them
        // too.
        if (mh.jawBase != null && mh.jawBase.baseModelHolderGO != null)
        {
            MeshRenderer baseMeshRenderer = mh.jawBase.baseModelHolderGO.GetComponent<MeshRenderer>();
            if (baseMeshRenderer != null) baseMeshRenderer.enabled = allowRenderAndTouch;
        }

        GameObject millingBase = mh.GetComponent<JawComposite>().millingBaseGO;
        if (millingBase == null) return;

        MeshRenderer meshRenderer = millingBase.GetComponent<MeshRenderer>();
        if (meshRenderer != null) meshRenderer.enabled = allowRenderAndTouch;

        // The true argument includes inactive children, so parts activated later already carry the
        // current setting.
        foreach (var r in millingBase.GetComponentsInChildren<MeshRenderer>(true))
            r.enabled = allowRenderAndTouch;

        foreach (var c in millingBase.GetComponentsInChildren<Collider>(true))
            c.enabled = allowRenderAndTouch;

        foreach (var m in millingBase.GetComponentsInChildren<ModelPart.MillingOutline>(true))
            m.setSpheresVisible(allowRenderAndTouch);

    }


    private void configureLetters(ModelHandler mh, bool allowRenderAndTouch, bool preferTransparent)
    {
        // Every link in the chain may be absent; any missing one leaves the letters untouched.
        var children = mh.jawBase?.lettersWithBase?.GetComponent<NamePositionGizmoController>()?.getnameProjectedOnJaw()?.GetComponentsInChildren<MeshRenderer>();
        if (children != null)
        {
            foreach (var letter in children)
            {
                letter.GetComponent<MeshRenderer>().enabled = allowRenderAndTouch;
            }
        }
    }

    private void configureCollisions(ModelHandler mh, bool allowRenderAndTouch, bool preferTransparent)
    {
        // GetComponentsInChildren without includeInactive only reaches active objects, so
        // collision places on inactive children keep their previous visibility.
        foreach (CollisionPlace collisionPlace in mh.GetComponentsInChildren<CollisionPlace>())
        {
            collisionPlace.setVisibility(allowRenderAndTouch);
        }
        foreach (CollisionVisibilityOverrideController overrideBasedOnModel in mh.GetComponentsInChildren<CollisionVisibilityOverrideController>()) // should override, because the target shouldn't be affected by the mode, because it didn't necessarily is influenced by the mode
        {
            overrideBasedOnModel.setVisibility(allowRenderAndTouch);
        }
    }

    private void configureClickDetectors(ModelHandler mh, bool allowRenderAndTouch, bool preferTransparent)
    {
        // self
        var mhDetector = mh.GetComponent<ModelPreciseClickDetector>();
        if (mhDetector != null) mhDetector.enabled = allowRenderAndTouch;

        foreach (ModelPreciseClickDetector preciseClickDetector in mh.GetComponentsInChildren<ModelPreciseClickDetector>())
        {
            preciseClickDetector.enabled = allowRenderAndTouch;
        }

        // removed teeth are hidden; keep their detectors disabled so clicks pass through
        if (!TeldezoFeatureFlags.ToothRemoval) return;
        // This runs after the loops above, which may have just enabled a removed tooth's detector
        // in opaque mode; switching it off afterwards is what keeps it off.
        JawComposite jc = mh.GetComponent<JawComposite>();
        if (jc == null || jc.teethModels == null) return;
        foreach (ToothModel toothModel in jc.teethModels)
        {
            // A tooth not removed at the current step keeps its detector; removed ones keep their
            // detector off even when opaque.
            if (toothModel == null || !toothModel.isRemovedNow || toothModel.boundModelGO == null) continue;
            ModelPreciseClickDetector removedDetector = toothModel.boundModelGO.GetComponent<ModelPreciseClickDetector>();
            if (removedDetector != null) removedDetector.enabled = false;
        }
    }

    private void configureMaterial(ModelHandler mh, bool allowRenderAndTouch, bool preferTransparent)
    {
        // Hidden mode also sets this to false, so only transparent mode requests transparent
        // materials.
        mh.GetComponent<ModelColorizer>().preferTransparentMaterials = preferTransparent;
    }

    private void configureJawMarginalPositionDisplayer(ModelHandler mh, bool allowRenderAndTouch, bool preferTransparent)
    {
        // The displayer sits on jawModelInitializer and is shared by both jaws; the jaw type
        // selects its upper or lower half, and first- and last-step teeth, inactive ones included,
        // are drawn only when opaque.
        var displayer = jawModelInitializer.GetComponent<JawMarginalPositionDisplayer>();
        if (displayer == null) return;

        if (mh.jawType == ModelHandler.ModelJawType.UPPER)
        {
            if (displayer.upperDisplayer.firstStepTeeth != null)
                foreach (var mr in displayer.upperDisplayer.firstStepTeeth.GetComponentsInChildren<MeshRenderer>(true))
                    mr.enabled = allowRenderAndTouch;

            if (displayer.upperDisplayer.lastStepTeeth != null)
                foreach (var mr in displayer.upperDisplayer.lastStepTeeth.GetComponentsInChildren<MeshRenderer>(true))
                    mr.enabled = allowRenderAndTouch;
        }

        if (mh.jawType == ModelHandler.ModelJawType.LOWER)
        {
            if (displayer.lowerDisplayer.firstStepTeeth != null)
                foreach (var mr in displayer.lowerDisplayer.firstStepTeeth.GetComponentsInChildren<MeshRenderer>(true))
                    mr.enabled = allowRenderAndTouch;

            if (displayer.lowerDisplayer.lastStepTeeth != null)
                foreach (var mr in displayer.lowerDisplayer.lastStepTeeth.GetComponentsInChildren<MeshRenderer>(true))
                    mr.enabled = allowRenderAndTouch;
        }
    }

    private void configureVerticalCones(ModelHandler mh, bool allowRenderAndTouch, bool preferTransparent)
    {
        // Vertical print cones, inactive ones included, are drawn only when opaque; a jaw without
        // a cone group is left alone.
        var verticalCones = mh.GetComponent<JawComposite>().verticalPrintConesGroupGO;
        if (verticalCones == null)
            return;

        foreach (var mr in verticalCones.GetComponentsInChildren<MeshRenderer>(true))
            mr.enabled = allowRenderAndTouch;
    }
}
