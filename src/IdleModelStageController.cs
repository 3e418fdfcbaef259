/*
 * Shows every jaw model while the stage runs and, each frame while it is active, reapplies a color
 * scheme to every model based on its handler's flags. On exit, the materials are reset to a scheme
 * that ignores the colored preference, and only then are the models hidden.
 */
using UnityEngine;

public class IdleModelStageController : _StageController
{

    public JawModelInitializer jawModelInitializer;
    public TopPanelHandler appModeButtonsHandler;

    public override string stageName { get; } = "IdleModelStageController";

    protected override void onBeginStage()
    {
        jawModelInitializer.showAll();
        appModeButtonsHandler.setModelActive();
    }

    protected override void onEndStage()
    {
        resetMaterials();
        jawModelInitializer.hideAll();
    }

    /// <summary>
    /// Unity calls this every frame. The scheme is reapplied on each frame the stage is active,
    /// whether or not a flag changed, so a flag set elsewhere shows up on the next frame.
    /// </summary>
    private void Update()
    {
        if (isStageActive)
        {
            checkForColorMaterials();
        }
    }

    /// <summary>
    /// preferColoredModel takes priority over isSeparated. A separated model that prefers color
    /// gets COLORIZED, a separated one that does not gets SEPARATED, and all others get PLAIN.
    /// </summary>
    private void checkForColorMaterials()
    {
        jawModelInitializer.modelHandlers.ForEach(mh =>
        {
            if (mh.preferColoredModel)
            {
                mh.GetComponent<ModelColorizer>().applyColorScheme(ModelColorizer.ColorScheme.COLORIZED);
            }
            else if (mh.isSeparated)
            {
                mh.GetComponent<ModelColorizer>().applyColorScheme(ModelColorizer.ColorScheme.SEPARATED);
            }
            else
            {
                mh.GetComponent<ModelColorizer>().applyColorScheme(ModelColorizer.ColorScheme.PLAIN);
            }
        });
    }

    /// <summary>
    /// Same choice as checkForColorMaterials but without the colored preference, so each model
    /// leaves this stage showing either SEPARATED or PLAIN.
    /// </summary>
    private void resetMaterials()
    {
        jawModelInitializer.modelHandlers.ForEach(mh =>
        {
            if (mh.isSeparated)
            {
                mh.GetComponent<ModelColorizer>().applyColorScheme(ModelColorizer.ColorScheme.SEPARATED);
            }
            else
            {
                mh.GetComponent<ModelColorizer>().applyColorScheme(ModelColorizer.ColorScheme.PLAIN);
            }
        });
    }
}
