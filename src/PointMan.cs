/// <summary>
/// Empty static class with no members, so it holds no state and no behaviour.
/// </summary>
public static class PointMan
{
}
