using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;

/// <summary>
/// Measures the straight distance between two points tapped on the jaws. A third tap starts a new measurement.
/// The points are stage-local: only entering and leaving the stage is recorded for undo.
/// </summary>
public class DistanceMeasurementStageController : _StageController
{
    public JawModelInitializer jawModelInitializer;
    public GameObject pointTemplateGO;
    public TMP_Text distanceText;

    private readonly List<GameObject> points = new List<GameObject>();
    private readonly List<ModelPreciseClickDetector> clickDetectors = new List<ModelPreciseClickDetector>();

    public override string stageName { get; } = "DistanceMeasurementStageController";

    protected override void onBeginStage()
    {
        jawModelInitializer.showAll();
        jawModelInitializer.modelHandlers.ForEach(mh =>
        {
            ModelPreciseClickDetector detector = mh.GetComponent<ModelPreciseClickDetector>();
            detector.clickEventTap.AddListener(onJawClicked);
            clickDetectors.Add(detector);
        });
        clearPoints();
    }

    /// <summary>
    /// The click detectors are shared with other stages, so the listeners are removed here.
    /// </summary>
    protected override void onEndStage()
    {
        clickDetectors.ForEach(detector => detector.clickEventTap.RemoveListener(onJawClicked));
        clickDetectors.Clear();
        clearPoints();
        jawModelInitializer.hideAll();
    }

    public void onJawClicked(RayHitInfo hitInfo)
    {
        if (!hitInfo.wasHit) return;
        if (points.Count == 2) clearPoints();

        GameObject point = pointTemplateGO != null ? Instantiate(pointTemplateGO, transform) : new GameObject("MeasurePoint");
        point.transform.SetParent(transform);
        point.transform.position = (Vector3)hitInfo.pos;
        point.SetActive(true);
        points.Add(point);
        refreshDistanceText();
    }

    private void clearPoints()
    {
        points.ForEach(point => Destroy(point));
        points.Clear();
        refreshDistanceText();
    }

    private void refreshDistanceText()
    {
        if (distanceText == null) return;
        distanceText.text = points.Count == 2
            ? Vector3.Distance(points[0].transform.position, points[1].transform.position).ToString("0.00", CultureInfo.InvariantCulture) + " mm"
            : "";
    }
}
