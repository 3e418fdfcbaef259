/*
 * Base for every workspace stage. The StateManager switches stages by calling endStage on one and
 * beginStage on another. Both wrap the subclass's onBeginStage or onEndStage with the same UI
 * toggling, the isStageActive flag, step-label rebuilding and the optional pre and post hooks. The
 * StateManager is found on the same object or a parent. The save and load members do nothing by
 * default, and subclasses namespace their keys with getVisDataName.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public abstract class _StageController : MonoBehaviour, IWorkspaceLoadable
{
    public bool isStageActive;
    
    [Header("General Properties")]
    public GameObject uiStageGameObject;
    public UIStageButton assignedStageButton;
    public UIAppModeButton assignedAppModeButton;
    public GameObject uiAppModeStageButtonsGameObject;
    public ModelColorizer.StageStartingColorScheme startingColorScheme = ModelColorizer.StageStartingColorScheme.UNDEFINED;
    [Space(20)]
    public string[] stageSteps = new string[]{};
    /// <summary>
    /// -1 means no step is marked as active when the step labels are rebuilt.
    /// </summary>
    public int activeStageStep = -1;

    protected abstract void onBeginStage();

    protected abstract void onEndStage();

    public abstract string stageName { get; }

    protected virtual bool isJawSwitchingOnlyVisual
    {
        get { return false; }
    }

    /// <summary>
    /// Checks this object first, then its parents. The null-conditional calls below tolerate a
    /// controller that has no StateManager above it.
    /// </summary>
    protected StateManager getStateManager()
    {
        StateManager stateManager = GetComponent<StateManager>();
        if (stateManager == null)
        {
            stateManager = GetComponentInParent<StateManager>();
        }

        return stateManager;
    }
    
    public void beginStage()
    {
        preBeginStage();
        uiStageGameObject?.SetActive(true);
        assignedStageButton?.setAsSolid();
        assignedAppModeButton?.setAsActive(true);
        uiAppModeStageButtonsGameObject?.SetActive(true);
        // isStageActive is set before onBeginStage, so subclass code that checks it during begin,
        // such as a selection request, already sees the stage as active.
        isStageActive = true;
        getStateManager()?.stageStepLabelBuilder?.rebuild(stageSteps, activeStageStep);

        // The starting scheme is applied to every model before onBeginStage runs, so a subclass
        // can override it for specific models.
        getStateManager()?.jawModelInitializer?.modelHandlers?.ForEach(mh =>
        {
            mh.GetComponent<ModelColorizer>().applyByStageStartingColorScheme(startingColorScheme);
        });

        onBeginStage();
        // Runs after onBeginStage so that the jaw state a subclass sets up is in place before the
        // visibility modes are refreshed.
        getStateManager()?.jawVisibilityController.refreshAvailableModes(isJawSwitchingOnlyVisual);
        postBeginStage();
    }

    protected virtual void preBeginStage()
    {
        // Default implementation - can be overridden by subclasses
    }

    protected virtual void postBeginStage()
    {
        // Default implementation - can be overridden by subclasses
    }
    
    public void endStage()
    {
        preEndStage();
        // onEndStage runs while isStageActive is still true, and the flag is cleared only after
        // the UI is hidden.
        onEndStage();
        uiStageGameObject?.SetActive(false);
        assignedAppModeButton?.setAsActive(false);
        uiAppModeStageButtonsGameObject?.SetActive(false);
        assignedStageButton?.setAsOutline();
        isStageActive = false;
        getStateManager()?.stageStepLabelBuilder?.rebuild(new string[]{}, -1);
        postEndStage();
    }

    protected virtual void preEndStage()
    {
        // Default implementation - can be overridden by subclasses
    }

    protected virtual void postEndStage()
    {
        // Default implementation - can be overridden by subclasses
    }

    /// <summary>
    /// For example, a stage named "SeparationAxisTune" with the property "TargetJawModelIndex"
    /// gives "SeparationAxisTune/TargetJawModelIndex".
    /// </summary>
    protected virtual string getVisDataName(string propertyName)
    {
        return stageName + "/" + propertyName;
    }
    
    public virtual void saveStructureToStream(VisFileWriter vfw)
    {}
    public virtual void saveDataToStream(VisFileWriter vfw)
    {}
    public virtual void loadStructureFromStream(VisFileReader vfr)
    {}
    public virtual void loadDataFromStream(VisFileReader vfr)
    {}

    public virtual void prepareSync()
    {
    }

    public virtual void finishLoadingAsync()
    {
    }
}
