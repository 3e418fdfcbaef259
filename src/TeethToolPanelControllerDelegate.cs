/*
 * Lists the six tooth movement tools and the callbacks a tool panel uses to report value changes,
 * switch modes, select attachments, and copy or paste positions.
 */
using System;
using UnityEngine;

/// <summary>
/// Enum describing all tools for moving a tooth
/// </summary>
public enum TeethTool { RIGHT_LEFT, IN_OUT, UP_DOWN, ROTATION, INCLINATION, TORQUE }

public interface TeethToolPanelControllerDelegate
{
    void toolValueChanged(TeethTool tool, float value);
    void toolValueChangeBegin(TeethTool tool);
    /// <summary>
    /// Receives both the starting value and the final value of a single edit gesture.
    /// </summary>
    void toolValueChangeEnd(TeethTool tool, float beginValue, float endValue);
    (Vector3 pos, Vector3 rot, ToothModel tooth)? getCurrentToothPosRot();
    void switchToToothMode();
    void switchToAttachementMode();
    void switchToArchCurveMode();
    void selectAttachmentIndex(int index);
    (int, int) getSelectedFirstToothIndexes();
    ToothAttachment[] getCurrentAttachements();
    void copyPositions();
    void pastePositions();
}
