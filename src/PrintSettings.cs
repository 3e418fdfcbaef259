/// <summary>
/// Per-project print and export options. By default, vertical print is on at 15 degrees and precise
/// export is on, while hollow base, wings, trimming and name are off.
/// </summary>
public class PrintSettings
{
    public bool verticalPrintEnabled = true;
    public float verticalPrintAngle = 15;
    public bool preciseExportEnabled = true;
    public bool hollowBaseEnabled = false;
    public float millingOutlineOffset = 0f;
    public float millingOutlineContourOffset = 0f;
    public string millingOutlineBaseId = "";
    public bool wingsEnabled = false;
    public bool trimmingMachineEnabled = false;
    public bool nameEnabled = false;
}
