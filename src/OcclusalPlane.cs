using System.Collections.Generic;
using Lean.Touch;
using UnityEngine;

/// <summary>
/// The occlusal plane of a jaw as the occlusal-plane stages show it: up to three picked points on
/// the jaw (world positions of child markers) and, once all three exist, a plane object laid
/// through them. Tapping a marker selects it in the stage, so the next tap on the jaw moves it.
/// </summary>
public class OcclusalPlane : MonoBehaviour
{
    public OcclusalPlaneGeneralStageController occlusalPlaneStageController;
    public GameObject pointTemplateGO;
    public GameObject planeGO;

    public List<GameObject> points = new List<GameObject>();

    private const float POINT_SIZE = 1.5f;
    private const float HIGHLIGHT_SCALE = 1.5f;

    public void attachPoint(Vector3 pos)
    {
        GameObject point;
        if (pointTemplateGO != null)
        {
            point = Instantiate(pointTemplateGO, transform);
        }
        else
        {
            point = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            point.transform.SetParent(transform, false);
            point.transform.localScale = Vector3.one * POINT_SIZE;
        }
        point.name = "OcclusalPoint" + points.Count;
        point.transform.position = pos;
        point.SetActive(true);

        var selectable = point.GetComponent<LeanSelectable>();
        if (selectable == null) selectable = point.AddComponent<LeanSelectable>();
        selectable.OnSelect.AddListener(finger => onPointSelected(point));

        points.Add(point);
        setPointColor(point, TeldezoColors.blueColor);
        refreshPlane();
    }

    /// <summary>Removes the newest point and returns its index, or -1 when there was none.</summary>
    public int deleteLastPoint()
    {
        if (points.Count == 0)
            return -1;
        int index = points.Count - 1;
        Destroy(points[index]);
        points.RemoveAt(index);
        refreshPlane();
        return index;
    }

    public void highlightPoint(int index)
    {
        if (index < 0 || index >= points.Count)
            return;
        points[index].transform.localScale = pointScale(points[index]) * HIGHLIGHT_SCALE;
        setPointColor(points[index], TeldezoColors.yellowColor);
    }

    public void dehighlightPoint(int index)
    {
        if (index < 0 || index >= points.Count)
            return;
        points[index].transform.localScale = pointScale(points[index]);
        setPointColor(points[index], TeldezoColors.blueColor);
    }

    private Vector3 pointScale(GameObject point)
    {
        return pointTemplateGO != null ? pointTemplateGO.transform.localScale : Vector3.one * POINT_SIZE;
    }

    private void onPointSelected(GameObject point)
    {
        int index = points.IndexOf(point);
        if (index >= 0 && occlusalPlaneStageController != null)
            occlusalPlaneStageController.onOcclusalPlanePointSelected(index);
    }

    private void setPointColor(GameObject point, Color color)
    {
        var renderer = point.GetComponent<Renderer>();
        if (renderer != null && renderer.sharedMaterial != null)
            renderer.material.color = color;
    }

    /// <summary>The stage moves points by their transforms, so the plane follows them every frame.</summary>
    void LateUpdate()
    {
        refreshPlane();
    }

    /// <summary>
    /// Lays the plane object through the centroid of the three points, its up along the plane
    /// normal (turned upwards) and its forward towards the first point.
    /// </summary>
    private void refreshPlane()
    {
        if (planeGO == null)
            return;
        bool complete = points.Count == 3;
        if (planeGO.activeSelf != complete)
            planeGO.SetActive(complete);
        if (!complete)
            return;

        Vector3 a = points[0].transform.position, b = points[1].transform.position, c = points[2].transform.position;
        Vector3 normal = Vector3.Cross(b - a, c - a);
        if (normal.sqrMagnitude < 1e-10f)
            return;
        normal.Normalize();
        if (Vector3.Dot(normal, Vector3.up) < 0f)
            normal = -normal;
        Vector3 center = (a + b + c) / 3f;
        Vector3 forward = Vector3.ProjectOnPlane(a - center, normal);
        planeGO.transform.position = center;
        planeGO.transform.rotation = forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward, normal) : Quaternion.FromToRotation(Vector3.up, normal);
    }
}
