/// <summary>
/// Index values shared with the mesh library: InvalidID is what a mesh query returns when it finds
/// no element (the same -1 as DMesh3.InvalidID).
/// </summary>
public static class IndexConstants
{
    public const int InvalidID = -1;
}
