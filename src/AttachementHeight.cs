using System;

/// <summary>
/// Enum describing attachement height
/// </summary>
public enum AttachementHeight
{
    /// <summary>
    /// Members ascend from LOW; reordering them changes their underlying integer values.
    /// </summary>
    LOW, MEDIUM, HIGH
}
