/// <summary>
/// Enum describing an axis
/// </summary>
public enum Axis { AXIS_X, AXIS_Y, AXIS_Z }
