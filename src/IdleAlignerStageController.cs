using UnityEngine;

/// <summary>
/// Resting stage of aligner mode: the jaws are shown and segmentation or planning can start from here.
/// </summary>
public class IdleAlignerStageController : _StageController
{
    public JawModelInitializer jawModelInitializer;

    public override string stageName { get; } = "IdleAlignerStageController";

    protected override void onBeginStage()
    {
        jawModelInitializer.showAll();
        // Separated jaws show their teeth colours, the others stay plain.
        jawModelInitializer.modelHandlers.ForEach(mh =>
        {
            mh.GetComponent<ModelColorizer>().applyColorScheme(mh.isSeparated
                ? ModelColorizer.ColorScheme.SEPARATED
                : ModelColorizer.ColorScheme.PLAIN);
        });
    }

    protected override void onEndStage()
    {
        jawModelInitializer.hideAll();
    }
}
