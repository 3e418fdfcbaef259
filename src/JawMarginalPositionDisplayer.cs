/*
 * Passes the teeth marginal models from jawModelHandler to the displayer registered for each jaw
 * when that jaw loads. Each call uses a null-conditional call, so a jaw that has not loaded yet is
 * skipped.
 */
using TMPro;
using UnityEngine;
using BezierSolution;

public class JawMarginalPositionDisplayer : MonoBehaviour
{
    [Header("Public dependency properties")]
    public JawModelHandler jawModelHandler;

    [HideInInspector]
    public TeethMarginalPositionDisplayer upperDisplayer;
    [HideInInspector]
    public TeethMarginalPositionDisplayer lowerDisplayer;

    public void upperJawLoaded(TeethMarginalPositionDisplayer displayer)
    {
        upperDisplayer = displayer;
    }

    public void lowerJawLoaded(TeethMarginalPositionDisplayer displayer)
    {
        lowerDisplayer = displayer;
    }

    public void firtStepCreated()
    {
        // Both jaws are refreshed for the first step.
        upperDisplayer?.firstStepTeethUpdated(jawModelHandler.getTeethMarginalModel(ModelHandler.ModelJawType.UPPER));
        lowerDisplayer?.firstStepTeethUpdated(jawModelHandler.getTeethMarginalModel(ModelHandler.ModelJawType.LOWER));
    }

    public void lastStepModified(ModelHandler.ModelJawType type)
    {
        // Only the displayer of the given jaw receives the updated last-step model.
        if (type == ModelHandler.ModelJawType.UPPER)
        {
            upperDisplayer?.lastStepTeethUpdated(jawModelHandler.getTeethMarginalModel(ModelHandler.ModelJawType.UPPER));
        }

        if (type == ModelHandler.ModelJawType.LOWER)
        {
            lowerDisplayer?.lastStepTeethUpdated(jawModelHandler.getTeethMarginalModel(ModelHandler.ModelJawType.LOWER));
        }
    }

    public void setFirstStepVisible(bool visible)
    {
        upperDisplayer?.setFirstStepVisible(visible);
        lowerDisplayer?.setFirstStepVisible(visible);
    }

    public void setLastStepVisible(bool visible)
    {
        upperDisplayer?.setLastStepVisible(visible);
        lowerDisplayer?.setLastStepVisible(visible);
    }
}
