/// <summary>
/// Enum describing visibility of top and bottom jaw
/// </summary>
public enum VisibilityMode
{
    /// <summary>
    /// Each mode names the top jaw's state first, then the bottom's.
    /// </summary>
    OPAQUE_TOP_NO_BOTTOM,
    OPAQUE_TOP_TRANSPARENT_BOTTOM,
    OPAQUE_TOP_AND_BOTTOM,
    TRANSPARENT_TOP_OPAQUE_BOTTOM,
    NO_TOP_OPAQUE_BOTTOM,
    TRANSPARENT_TOP_NO_BOTTOM,
    NO_TOP_TRANSPARENT_BOTTOM
}
