/*
 * Holds prefab template references set in the inspector and exposes them through a static
 * instance.
 */
using UnityEngine;

public class GameObjectTemplates : MonoBehaviour
{
    public static GameObjectTemplates instance;
    public GameObject toothPointsTemplateGO;
    public GameObject outlineControlPointTemplateGO;
    public GameObject outlineControlObjectTemplateGO;
    public GameObject occlusalPlaneObjectTemplateGO;
    public GameObject axisVisualTemplateGO;
    public GameObject gizmoToothArchTemplateGO;
    public GameObject attachementTemplateGO;
    void Start()
    {
        // The instance is assigned only in Start, so it is null before then, and the last instance
        // to start wins.
        instance = this;
    }

    void Update()
    {
        
    }
}
