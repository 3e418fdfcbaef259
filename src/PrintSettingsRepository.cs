/*
 * Writes the print options to a vis file under fixed ProjectSettings/ keys and reads them back,
 * choosing per field by the file's visDataVersion. Files older than version 4 get vertical print
 * on, precise export on and a 15 degree angle. Files older than 6 get a solid base, and files
 * older than 9 get zero milling offsets and a cleared base id. The name flag is read for every
 * version and falls back to false when its key cannot be read.
 */
using UnityEngine;

//saves & reads print settings from vis file
public class PrintSettingsRepository : MonoBehaviour
{
    /// <summary>
    /// The controller reads and writes this same instance; loading assigns fields in place rather
    /// than replacing the object.
    /// </summary>
    public PrintSettings printSettings = new PrintSettings();

    /// <summary>
    /// Writes eight fields; wingsEnabled and trimmingMachineEnabled are not written and live only
    /// in memory.
    /// </summary>
    public void saveToVis(VisFileWriter vfw)
    {
        vfw.write(this.printSettings.verticalPrintEnabled, "ProjectSettings/VerticalPrintEnabled");
        vfw.write(this.printSettings.preciseExportEnabled, "ProjectSettings/PreciseExportEnabled");
        vfw.write(this.printSettings.verticalPrintAngle, "ProjectSettings/VerticalPrintAngle");
        vfw.write(this.printSettings.hollowBaseEnabled, "ProjectSettings/HollowBase");
        vfw.write(this.printSettings.millingOutlineOffset, "ProjectSettings/MillingOutlineOffset");
        vfw.write(this.printSettings.millingOutlineContourOffset, "ProjectSettings/MillingOutlineContourOffset");
        vfw.write(this.printSettings.millingOutlineBaseId, "ProjectSettings/MillingOutlineBaseId");
        vfw.write(this.printSettings.nameEnabled, "ProjectSettings/NameEnabled");
    }

    public void loadFromVis(VisFileReader vfr)
    {
        // If any read fails, the remaining reads are skipped and those fields keep their previous
        // values, while fields already read stay set. For example, a failing angle read leaves
        // hollow, milling and name untouched.
        try
        {
            if (vfr.visDataVersion >= 4)
            {
                this.printSettings.verticalPrintEnabled = vfr.readBoolean("ProjectSettings/VerticalPrintEnabled");
                this.printSettings.preciseExportEnabled = vfr.readBoolean("ProjectSettings/PreciseExportEnabled");
                this.printSettings.verticalPrintAngle = vfr.readFloat("ProjectSettings/VerticalPrintAngle");            
            }
            else
            {
                this.printSettings.verticalPrintEnabled = true;
                this.printSettings.preciseExportEnabled = true;
                this.printSettings.verticalPrintAngle = 15;
            }
            if (vfr.visDataVersion >= 6)
            {
                this.printSettings.hollowBaseEnabled = vfr.readBoolean("ProjectSettings/HollowBase");
            }
            else
            {
                this.printSettings.hollowBaseEnabled = false;
            }
            if (vfr.visDataVersion >= 9)
            {
                this.printSettings.millingOutlineOffset = vfr.readFloat("ProjectSettings/MillingOutlineOffset");
                this.printSettings.millingOutlineContourOffset = vfr.readFloat("ProjectSettings/MillingOutlineContourOffset");
                this.printSettings.millingOutlineBaseId = vfr.readString("ProjectSettings/MillingOutlineBaseId");
            }
            else
            {
                this.printSettings.millingOutlineOffset = 0f;
                this.printSettings.millingOutlineContourOffset = 0f;
                this.printSettings.millingOutlineBaseId = "";
            }
            try
            {
                this.printSettings.nameEnabled = vfr.readBoolean("ProjectSettings/NameEnabled");
            }
            catch
            {
                this.printSettings.nameEnabled = false;
            }
        }
        catch
        {
            Debug.Log($"Could not load print setting using default one");
        }
    }
}
