/// <summary>
/// Enum describing which gizmo axes are visible
/// </summary>
public enum GizmoVisibility { ALL, RED_GREEN, BLUE_RED, BLUE_GREEN }
