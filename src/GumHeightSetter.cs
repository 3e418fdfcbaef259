using g3;
using UnityEngine;

/// <summary>
/// The control point that shows (and lets the user pick) the height of a generated gum's floor.
/// It sits above the middle of the gum at the floor level: the set floor height, or before one is
/// set, the flattened rim 20 units past the shallowest gum point.
/// </summary>
public class GumHeightSetter : MonoBehaviour
{
    public const float RIM_OFFSET = 20f;
    public GameObject controlPointGO;

    public void setControlPointPos(JawGumModel gumModel)
    {
        if (gumModel == null || gumModel.gumDmesh == null)
            return;
        if (controlPointGO == null)
        {
            controlPointGO = new GameObject("GumHeightControlPoint");
            controlPointGO.transform.SetParent(transform, false);
        }
        bool upper = gumModel.separatedComposite != null && gumModel.separatedComposite.jawType == ModelHandler.ModelJawType.UPPER;
        float y = gumModel.floorY != 0f ? gumModel.floorY : gumModel.shallowestYPoint + (upper ? RIM_OFFSET : -RIM_OFFSET);
        AxisAlignedBox3d bounds = gumModel.gumDmesh.GetBounds();
        controlPointGO.transform.localPosition = new Vector3((float)bounds.Center.x, y, (float)bounds.Center.z);
    }
}
