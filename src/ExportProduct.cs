/*
 * Pairs a name with a g3 DMesh3 mesh for export.
 */
using g3;

internal class ExportProduct
{
    public DMesh3 dMesh;
    public string name;

    public ExportProduct(string name, DMesh3 dMesh)
	{
        this.dMesh = dMesh;
        this.name = name;
    }
}
