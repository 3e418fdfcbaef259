/*
 * Gives access to the jaw models held by child ModelHandler components. getJawModels collects the
 * separated upper and lower jaws as mesh-filter models, and getTeethMarginalModel pairs each tooth
 * object of one jaw's base with its recorded movements. The colour preference lives on every
 * ModelHandler listed by the JawModelInitializer on the same object, and toggling reads the first
 * handler as the current state. Each frame, Update shows the colorizing button only when the first
 * handler's mesh has vertex colors, and styles it solid or outline to match the preference.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using static JawModelInitializer;

/**
 * This class is implementation of the ObtainableJawInterface
 */
public class JawModelHandler : MonoBehaviour, ObtainaibleJawInterface
{
    public UIStageButton colorizingButton;


    /**
     * This function returns upper and lower jaws separately in a tuple
     */
    public (JawFiltersModel, JawFiltersModel) getJawModels()
    {
        ModelHandler[] mhs = GetComponentsInChildren<ModelHandler>();
        JawFiltersModel cachedUper = null;
        JawFiltersModel cachedLower = null;

        
        // Only separated handlers are read. If several share a jaw type, the last one in child
        // order wins, and a jaw with no handler stays null in the returned tuple.
        for (int i = 0; i < mhs.Length; i++)
        {
            if(!mhs[i].isSeparated)
            {
                continue;
            }

            if (mhs[i].jawType == ModelHandler.ModelJawType.LOWER)
            {
                cachedLower = JawFiltersModelObtainer.getJawMeshFilter(mhs[i]);
            }
            else if (mhs[i].jawType == ModelHandler.ModelJawType.UPPER)
            {
                cachedUper = JawFiltersModelObtainer.getJawMeshFilter(mhs[i]);
            }
            else
            {
                // A separated handler whose type is neither LOWER nor UPPER aborts the whole call,
                // even if the other jaw was already found.
                throw new Exception("Jaw type need to be set");
            }
        }

        return (cachedUper, cachedLower);
    }

    /**
     * This function returns the marginal teeth of the given jaw in a list
     */
    public List<TeethMarginalModel> getTeethMarginalModel(ModelHandler.ModelJawType jawType)
    {
        ModelHandler mh = null;

        ModelHandler[] mhs = GetComponentsInChildren<ModelHandler>();

        List<TeethMarginalModel> resListTeeth = new List<TeethMarginalModel>();

        // Separation is not checked here, and the last handler of the requested type in child
        // order is used.
        for (int i = 0; i < mhs.Length; i++)
        {
            if (mhs[i].jawType == jawType)
            {
                mh = mhs[i];
            }
        }

        if (mh == null)
        {
            // A missing jaw yields an empty list rather than null, so callers can iterate without
            // a check.
            return new List<TeethMarginalModel>();
        }

        foreach (var jawComposite in mh.jawBase.GetComponent<JawComposite>().teethModels)
        {

            // Teeth with no recorded movements are left out, so the result can be shorter than
            // teethModels.
            if (jawComposite.movements.Count> 0)
            {
                TeethMarginalModel tm = new TeethMarginalModel(jawComposite.boundModelGO, new ToothTimelineMovement(jawComposite.movements));
                resListTeeth.Add(tm);
            }
            else
            {
                Debug.LogWarning("No movements for this teeth");
            }

        }
        
        return resListTeeth;
    }

    public void toggleColorPreference()
    {
        if (this.GetComponent<JawModelInitializer>().modelHandlers.Count == 0)
        {
            return;
        }
        // The first handler stands for all of them, and setColorPreference then writes its inverse
        // to every handler. A mixed state therefore becomes uniform after one toggle.
        bool wantColorized = this.GetComponent<JawModelInitializer>().modelHandlers[0].preferColoredModel;

        
        setColorPreference(!wantColorized);
    }

    public void setColorPreference(bool wantColorized)
    {
        if (this.GetComponent<JawModelInitializer>().modelHandlers.Count == 0)
        {
            return;
        }

        this.GetComponent<JawModelInitializer>().modelHandlers.ForEach(mh =>
        {
            mh.preferColoredModel = wantColorized;
        });
    }

    private void checkForColorizingState()
    {
        if (this.GetComponent<JawModelInitializer>().modelHandlers.Count == 0)
        {
            return;
        }

        ModelHandler mh = this.GetComponent<JawModelInitializer>().modelHandlers[0];

        if (mh == null || mh.dMesh == null)
        {
            return;
        }

        // The button is hidden unless the first handler's mesh carries vertex colors. Its style is
        // still refreshed every frame while it is hidden.
        colorizingButton.gameObject.SetActive(mh.dMesh.HasVertexColors);

        if (mh.preferColoredModel)
        {
            colorizingButton.setAsSolid();
        }
        else
        {
            colorizingButton.setAsOutline();
        }
    }

    void Update()
    {
        checkForColorizingState();
    }


}




/**
 * Model of a tooth object together with its whole timeline movement.
 * This give the client freedom to decide what to do with this data
 */
public class TeethMarginalModel
{

    public readonly GameObject teethObject;
    public readonly ToothTimelineMovement wholeMovement;

    public TeethMarginalModel(GameObject teethObject, ToothTimelineMovement wholeMovement)
    {
        this.teethObject = teethObject;
        this.wholeMovement = wholeMovement;
    }
}
