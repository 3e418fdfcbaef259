/// <summary>
/// A callback that names the tool controller that was selected.
/// </summary>
public interface ToothToolControllerDelegate
{
    void toolSelected(ToothToolController source);
}
