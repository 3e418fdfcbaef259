/*
 * Turns precise taps on this model into onJawClicked events that carry the model's index from its
 * ModelHandler and the hit information, and switches its colour between the highlighted and
 * standard schemes. The click detector and handler are fetched from the same GameObject in Awake,
 * which runs before OnEnable subscribes to the tap event.
 */
using UnityEngine;
using UnityEngine.Events;

public class ModelSelector : MonoBehaviour {
    public ModelWithIndexSelectedEvent onJawClicked = new ModelWithIndexSelectedEvent();
    private ModelPreciseClickDetector modelPreciseClickDetector;
    private ModelPreciseClickDetector modelBasePreciseClickDetector;

    private ModelHandler mh;

    private void Awake() {
        modelPreciseClickDetector = GetComponent<ModelPreciseClickDetector>();
        mh = GetComponent<ModelHandler>();
    }

    private void OnEnable() {
        modelPreciseClickDetector.clickEventTap.AddListener(onClick);
    }

    private void OnDisable() {
        modelPreciseClickDetector.clickEventTap.RemoveListener(onClick);
    }

    private void Update() {
    }

    public void highlight() {
        GetComponent<ModelColorizer>().applyColorScheme(ModelColorizer.ColorScheme.HIGHLIGHTED);
    }

    public void cancelHighlight() {
        GetComponent<ModelColorizer>().applyByStageStartingColorScheme(ModelColorizer.StageStartingColorScheme.STANDARD);
    }

    /// <summary>
    /// Taps that missed the model raise no event.
    /// </summary>
    private void onClick(RayHitInfo rayHitInfo) {
        if (!rayHitInfo.wasHit)
            return;

        onJawClicked.Invoke(mh.modelIndex, rayHitInfo);
    }
}
