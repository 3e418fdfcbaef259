/*
 * Shows ghost copies of teeth at the start and end of a movement. Each update clears one container
 * and clones every tooth's object into it at the movement's from or to pose. It then strips the
 * clone's children and paints all the clone's material slots with one transparent material. The
 * visibility of each container is toggled separately.
 */
using System.Collections.Generic;
using UnityEngine;

public class TeethMarginalPositionDisplayer : MonoBehaviour
{
    [Header("Public UI properties")]
    public GameObject firstStepTeeth;
    public GameObject lastStepTeeth;

    [Header("Public properties")]
    public Material blueTransparent;

    public void firstStepTeethUpdated(List<TeethMarginalModel> teeth)
    {
        // Old clones are only scheduled for destruction, so they remain alongside the new ones
        // until the end of the frame.
        firstStepTeeth.removeAllChildren();
        copyTeethTo(teeth, firstStepTeeth, true);
    }

    public void lastStepTeethUpdated(List<TeethMarginalModel> teeth)
    {
        lastStepTeeth.removeAllChildren();
        copyTeethTo(teeth, lastStepTeeth, false);
    }

    public void setFirstStepVisible(bool visible)
    {

        if (firstStepTeeth != null)
        {
            firstStepTeeth.SetActive(visible);
        }

    }

    public void setLastStepVisible(bool visible)
    {

        if(lastStepTeeth != null)
        {
            lastStepTeeth.SetActive(visible);
        }
    }

    /// <summary>
    /// Sets the world pose, not the local one, so the container's own transform does not shift the
    /// clones. First-step copies take the from pose and last-step copies take the to pose.
    /// </summary>
    void copyTeethTo(List<TeethMarginalModel> teeth, GameObject to, bool isFirst)
    {
        foreach(TeethMarginalModel tooth in teeth)
        {
            GameObject go = GameObject.Instantiate(tooth.teethObject, to.transform);

            if (isFirst)
            {
                go.transform.position = tooth.wholeMovement.fromPos;
                go.transform.rotation = tooth.wholeMovement.fromRot;
            }
            else
            {
                go.transform.position = tooth.wholeMovement.toPos;
                go.transform.rotation = tooth.wholeMovement.toRot;
            }

            // The clone's child objects are destroyed; only the clone's own MeshRenderer gets the
            // material.
            go.removeAllChildren();

            MeshRenderer mr = go.GetComponent<MeshRenderer>();

            // Builds a new array with the same slot count, so every submesh draws with
            // blueTransparent.
            Material[] materials = new Material[mr.materials.Length];
            for(int i = 0; i < mr.materials.Length; i++)
            {
                materials[i] = blueTransparent;
            }

            mr.materials = materials;

        }
    }
}
