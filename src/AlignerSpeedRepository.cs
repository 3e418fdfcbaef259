using UnityEngine;

/// <summary>
/// Holds the aligner speeds of the open project. A project without its own speeds uses the doctor's default
/// (kept locally by SerializeDatabase), else the built-in values. Changes are written to the .vis file and
/// the delegate (the timeline) recomputes the step counts.
/// </summary>
public class AlignerSpeedRepository : MonoBehaviour, AlignerSpeedRepositoryInterface
{
    // Built-in speeds: 0.25 mm and 2 degrees per aligner.
    const float DEFAULT_SHIFT_SPEED = 0.25f;
    const float DEFAULT_ANGLE_SPEED = 2f;

    [Header("Public dependency properties")]
    public WorkspaceLoader workspaceLoader;

    public AlignerSpeedDelegate alignerSpeedDelegate;

    private AlignerSpeedModel projectSpeed;

    public void saveProjectSpeed(AlignerSpeedModel speedModel)
    {
        projectSpeed = copy(speedModel);
        alignerSpeedDelegate?.alignerSpeedWasChanged();
        workspaceLoader?.saveConfig();
    }

    /// <summary>
    /// Returns a copy, so callers may edit it (the settings panel does) without changing the project's speeds.
    /// </summary>
    public AlignerSpeedModel getAlignerSpeed()
    {
        if (projectSpeed == null)
        {
            projectSpeed = defaultSpeed();
        }
        return copy(projectSpeed);
    }

    /// <summary>
    /// Null (a .vis file without speeds) falls back to the default speeds.
    /// </summary>
    public void loadedSpeedFromVis(AlignerSpeedModel speedModel)
    {
        projectSpeed = speedModel != null ? copy(speedModel) : defaultSpeed();
        alignerSpeedDelegate?.alignerSpeedWasChanged();
    }

    private static AlignerSpeedModel defaultSpeed()
    {
        SerializeDatabase database = FindAnyObjectByType<SerializeDatabase>(FindObjectsInactive.Include);
        AlignerSpeedModel doctorDefault = database != null ? database.getAlignerSpeedModel() : null;
        if (doctorDefault != null)
        {
            return doctorDefault;
        }
        return new AlignerSpeedModel(DEFAULT_SHIFT_SPEED, DEFAULT_SHIFT_SPEED, DEFAULT_SHIFT_SPEED,
            DEFAULT_ANGLE_SPEED, DEFAULT_ANGLE_SPEED, DEFAULT_ANGLE_SPEED);
    }

    private static AlignerSpeedModel copy(AlignerSpeedModel m)
    {
        return new AlignerSpeedModel(m.updownSpeed, m.inOutSpeed, m.rightLeftSpeed, m.rotationSpeed, m.inclinationSpeed, m.torqueSpeed);
    }
}
