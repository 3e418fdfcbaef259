/*
 * Clears the cone group, then for each origin moves jaw base outline vertices lying below the
 * origin's z to extremePoint's z, sets the print normal from angle, adds a template copy and
 * rebuilds the mesh and base.
 */
using System.Collections.Generic;
using UnityEngine;
using g3;
using System.Linq;

public class VerticalPrintConesGenerator
{

    float TARGET_CONE_LENGTH;
    const int SEGMENTS = 32;
    const float END_RADIUS = 7.5f;
    public void generate(JawComposite jc, List<Vector3d> origins, Vector3d extremePoint, float angle)
    {
        GameObjectMethods.removeAllChildren(jc.verticalPrintConesGroupGO);

        for (int i = 0; i < origins.Count; i++)
        {
            Vector3d origin = origins[i];

            //FIND BASE VRTX that are behin conesphere and take them to extreme point
            foreach(var el in jc.mh.jawBase.baseOutlineVrtxes.Where(v => jc.mh.dMesh.GetVertex(v).z < origin.z))
                {
                    var curr = jc.mh.dMesh.GetVertex(el);
                    curr.z = extremePoint.z;
                    jc.mh.dMesh.SetVertex(el, curr);
                }


                // An angle of 90 gives zero rotation, leaving the normal along +Y.
                var q = Quaternionf.AxisAngleD(Vector3f.AxisX, -90 + angle);
                jc.verticalPrintNormalVector = q * Vector3f.AxisY;
            
            GameObject.Instantiate(jc.emptyVerticalPrintCodeTemplateGO, jc.verticalPrintConesGroupGO.transform );
            jc.mh.updateMeshFromDmesh();
            jc.mh.rebuildBase();
            jc.mh.jawBase.setGOMesh();
        }
    }

    
}
