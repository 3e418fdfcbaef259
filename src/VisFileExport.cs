using System.IO;
using UnityEngine;
#if UNITY_IOS
using NativeFilePickerNamespace;
#endif


public class VisConfig{

	public static string visFileKey = "VisConfig";
	public static string projectLockKey = "ProjectLockKey";
	public static string exportDateKey = "ExportDateKey";
	public static string patientNameKey = "PatientName";
	public static string patientDescription = "PatientDescription";
	public static string caseCloudIdKey = "CaseCloudId";
}

public class VisFileExport : MonoBehaviour
{
	public void exportVisFile(){
		Debug.Log ("Vis file exportig");
        showExport();
	}

    private void showExport()
    {
		var workspace = GetComponent<WorkspaceLoader>();
		workspace.saveConfig ();

        var appInfo = workspace.getIosAppInfo();
        var url = appInfo.visFileUrl;
        var filename = Path.GetFileName(url);
        
        var fileSharer = new FileShareHelper();
        if (fileSharer.isAbleToShareFile())
            fileSharer.shareFile("Share vis file", filename, url);
        else {
            var fileSaver = new FileSaverHelper();
            fileSaver.saveFile("Save vis file", filename, url);
        }
    }
}
