/// <summary>
/// Pairs a speed-change callback with a repository that saves, returns and receives loaded aligner
/// speeds.
/// </summary>
public interface AlignerSpeedDelegate
{
    void alignerSpeedWasChanged();
}

public interface AlignerSpeedRepositoryInterface
{
    void saveProjectSpeed(AlignerSpeedModel speedModel);
    AlignerSpeedModel getAlignerSpeed();
    void loadedSpeedFromVis(AlignerSpeedModel speedModel);
}
