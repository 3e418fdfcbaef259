using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Marker of one collision between two teeth: the outline of the overlap (this object's
/// LineRenderer, or one child line per separate group of points) and a bubble with the measured
/// size, set off from the collision and joined to it by a thin line. Same-jaw overlaps show bubble
/// and outline, upper/lower overlaps only the outline, gaps between neighbours (positive
/// collisions) only the bubble.
/// </summary>
public class CollisionPlace : MonoBehaviour
{
    public TextMeshProUGUI text;
    public GameObject bubbleGO;
    public Image bubbleBackground;
    public LineRenderer bubbleLine;

    [HideInInspector]
    public int jawIndex;
    [HideInInspector]
    public int toothIndex;
    [HideInInspector]
    public int toothIndexSecond;
    public CollisionDetector assignedCollisionDetector;

    private const float OUTLINE_WIDTH = 0.2f;

    private readonly List<LineRenderer> extraOutlines = new List<LineRenderer>();
    private bool isVisible = true;
    private bool isOutlineShown = true;
    private bool isBubbleShown = true;
    private Color outlineColor = TeldezoColors.yellowColor;

    public void setBubblePos(Vector3 collisionPos, Vector3 bubblePos)
    {
        if (bubbleGO != null)
            bubbleGO.transform.position = bubblePos;
        if (bubbleLine != null)
        {
            bubbleLine.useWorldSpace = true;
            bubbleLine.positionCount = 2;
            bubbleLine.SetPositions(new[] { collisionPos, bubblePos });
        }
    }

    /// <summary>
    /// One line per group, so separate overlap areas are not bridged; the object's own line is
    /// emptied.
    /// </summary>
    public void createMultipleOutlines(List<List<Vector3>> groups)
    {
        LineRenderer mainLine = GetComponent<LineRenderer>();
        if (mainLine != null)
            mainLine.positionCount = 0;
        foreach (var old in extraOutlines)
            Destroy(old.gameObject);
        extraOutlines.Clear();

        for (int i = 0; i < groups.Count; i++)
        {
            GameObject go = new GameObject("Outline " + i);
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            if (mainLine != null)
                line.sharedMaterial = mainLine.sharedMaterial;
            line.useWorldSpace = true;
            line.widthMultiplier = OUTLINE_WIDTH;
            line.positionCount = groups[i].Count;
            line.SetPositions(groups[i].ToArray());
            extraOutlines.Add(line);
        }
        apply();
    }

    public void setAsCollisionInSameJaw()
    {
        isBubbleShown = true;
        isOutlineShown = true;
        outlineColor = TeldezoColors.yellowColor;
        apply();
    }

    public void setAsCollisionBetweenDifferentJaws()
    {
        isBubbleShown = false;
        isOutlineShown = true;
        outlineColor = TeldezoColors.redColor;
        apply();
    }

    public void setAsPositiveCollision()
    {
        isBubbleShown = true;
        isOutlineShown = false;
        apply();
    }

    public void setBubbleBackgroundColor(Color color)
    {
        if (bubbleBackground != null)
            bubbleBackground.color = color;
    }

    public void overrideCollisionOutlineVisibility(bool visible)
    {
        isOutlineShown = visible;
        apply();
    }

    /// <summary>Hides or shows the whole marker (its jaw hidden or transparent); the kind's own choices stay.</summary>
    public void setVisibility(bool visible)
    {
        isVisible = visible;
        apply();
    }

    private void apply()
    {
        bool outlineOn = isVisible && isOutlineShown;
        LineRenderer mainLine = GetComponent<LineRenderer>();
        if (mainLine != null)
            setOutline(mainLine, outlineOn);
        foreach (var line in extraOutlines)
            setOutline(line, outlineOn);

        bool bubbleOn = isVisible && isBubbleShown;
        if (bubbleGO != null)
            bubbleGO.SetActive(bubbleOn);
        if (bubbleLine != null)
            bubbleLine.enabled = bubbleOn;
    }

    private void setOutline(LineRenderer line, bool on)
    {
        line.enabled = on;
        if (line.sharedMaterial != null)
            line.material.color = outlineColor;
    }
}
