/*
 * Polls Unity input every frame and raises undo and redo events for Ctrl or Cmd shortcuts. It also
 * offers query helpers for arrow keys, modifiers and stylus touches. Subscribers are detached when
 * the object is destroyed.
 */
using UnityEngine;

public class KeyboardInputHandler : MonoBehaviour, KeyboardShortcutInterface
{
    public event Notify undoTapped;
    public event Notify redoTapped;

    private void Update()
    {
        // Shortcuts require the left Command or left Control key to be held. Z is undo and Y is
        // redo.
        if (Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.LeftControl))
        {
            if (Input.GetKeyDown(KeyCode.Z))
            {
                undoTapped?.Invoke();
            }
            else if (Input.GetKeyDown(KeyCode.Y))
            {
                redoTapped?.Invoke();
            }else if (Input.GetKeyDown(KeyCode.K)) {
                // K and L act as extra undo and redo keys, but only when OSHelper reports the
                // editor.
                if (OSHelper.isEditor())
                {
                    undoTapped?.Invoke();
                }
            } else if (Input.GetKeyDown(KeyCode.L)) {
                if (OSHelper.isEditor())
                {
                    redoTapped?.Invoke();
                }
            }
        }
    }

    /// <summary>
    /// Removes every subscriber so that no handler stays attached to a destroyed object.
    /// </summary>
    private void OnDestroy()
    {
        if (undoTapped != null)
        {
            foreach (var handler in undoTapped.GetInvocationList())
            {
                undoTapped -= handler as Notify;
            }
        }

        if (redoTapped != null)
        {
            foreach (var handler in redoTapped.GetInvocationList())
            {
                redoTapped -= handler as Notify;
            }
        }
    }

    /// <summary>
    /// Returns 1 for the right arrow and -1 for the left arrow. If both are held, right wins
    /// because of the else branch; neither gives 0.
    /// </summary>
    public int isHoldingLeftRight()
    {
        int num = 0;
        if (Input.GetKey(KeyCode.RightArrow))
        {
            num++;
        }
        else if (Input.GetKey(KeyCode.LeftArrow))
        {
            num--;
        }

        return num;
    }

    public int isHoldingUpDownAxis()
    {
        int num = 0;
        if (Input.GetKey(KeyCode.UpArrow))
        {
            num++;
        }
        else if (Input.GetKey(KeyCode.DownArrow))
        {
            num--;
        }

        return num;
    }

    public bool isAnyAxisActive()
    {
        return isHoldingLeftRight() != 0 || isHoldingUpDownAxis() != 0;
    }

    public bool isHoldingOption()
    {
        // On macOS and unknown systems, Command or Alt counts. On Windows, Control or Alt counts.
        switch (SystemInfo.operatingSystemFamily)
        {
            case OperatingSystemFamily.MacOSX:
                return Input.GetKey(KeyCode.LeftCommand) ||
                       Input.GetKey(KeyCode.LeftAlt);
            case OperatingSystemFamily.Windows:
                return Input.GetKey(KeyCode.LeftControl) ||
                       Input.GetKey(KeyCode.LeftAlt);
            default:
                return Input.GetKey(KeyCode.LeftCommand) ||
                       Input.GetKey(KeyCode.LeftAlt);
        }
    }

    public bool isHoldingShift()
    {
        return Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift);
    }

    /// <summary>
    /// True as soon as any current touch reports the stylus type.
    /// </summary>
    public static bool isAnyTouchFromStylus()
    {
        if (Input.touchCount > 0)
        {
            for (int i = 0; i < Input.touchCount; i++)
            {
                if (Input.GetTouch(i).type == TouchType.Stylus)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
