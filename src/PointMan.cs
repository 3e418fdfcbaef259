// Stand-in for the app's missing PointMan (imported with `using static` by VRTX; nothing in it is called).

public static class PointMan
{
}
