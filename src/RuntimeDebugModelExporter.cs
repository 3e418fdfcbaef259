/*
 * Writes the teeth selected in teethToExport from the attached JawComposite into one STL file
 * whenever doExport is switched on, checked every frame. Start sizes teethToExport to one flag per
 * tooth.
 */
using g3;
using System.Collections.Generic;
using UnityEngine;
using System.IO;

public class RuntimeDebugModelExporter : MonoBehaviour
{
    public string destination = "D:\\";
    public string filename = "teeth.stl";
    public bool[] teethToExport;
    public bool doExport;
    public void Start()
    {
        teethToExport = new bool[GetComponent<JawComposite>().teethModels.Count];
    }

    public void Update()
    {
        if (doExport)
        {
            // Cleared first so one request gives exactly one export.
            doExport = false;
            // Create truncates, so a shorter export over a longer file leaves no old bytes
            // at the end.
            BinaryWriter writer = new BinaryWriter(File.Create(destination + "\\" + filename));
            List<WriteMesh> wms = new List<WriteMesh>();
            for (int i = 0; i < teethToExport.Length; i++)
            {
                if (teethToExport[i])
                {
                    ToothModel trm = GetComponent<JawComposite>().teethModels[i];
                    // Each tooth is copied before being translated by its centroid, leaving the
                    // model's own mesh unmoved.
                    DMesh3 cdm = new DMesh3(trm.dMesh);
                    g3.MeshTransforms.Translate(cdm, trm.centroid);
                    wms.Add(new WriteMesh(cdm,"teeth "+i));
                }
            }
            var stlwr = new STLWriter();
            stlwr.Write(writer, wms, g3.WriteOptions.Defaults);
            writer.Flush();
            writer.Close();
            Debug.LogWarning("Exported teeth in debug");
            
        }
    }
}
