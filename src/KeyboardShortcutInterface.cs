/// <summary>
/// Defines a parameterless Notify delegate and an interface that raises undo and redo events of
/// that type.
/// </summary>
public delegate void Notify();

public interface KeyboardShortcutInterface
{
    event Notify undoTapped;
    event Notify redoTapped;
}
