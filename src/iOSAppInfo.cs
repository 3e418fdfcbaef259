public static class IosAppInfoDefaults {
    public static readonly string DEFAULT_VIS_FILE_URL = "test.vis";
}

public class IosAppInfo {
    /// <summary>
    /// Defaults stand until real values replace them.
    /// </summary>
    public string visFileUrl = IosAppInfoDefaults.DEFAULT_VIS_FILE_URL;
    public string previewUrl = "previewUrl";
    public string patientName = "012345678901234567890123456789";
    
    // The patients UID as saved in the supabase database
    public string patientSupabaseId = "";
    
    /// <summary>
    /// Defaults to editable.
    /// </summary>
    public bool isReadOnly = false;
}
