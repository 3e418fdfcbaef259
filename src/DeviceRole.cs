// ──────────────────────────────────────────────────────────────────────────
// DeviceRole — holds this device's seat status (editor vs assistant).
//
// null = not yet known.
// ──────────────────────────────────────────────────────────────────────────

public static class DeviceRole {

    /// <summary>
    /// Null until SetIsEditor runs, and null again after Clear. Only these two methods write it.
    /// </summary>
    public static bool? IsEditorDevice { get; private set; }

    public static void SetIsEditor(bool isEditor) {
        IsEditorDevice = isEditor;
    }

    public static void Clear() {
        IsEditorDevice = null;
    }

    public static string Label {
        get {
            if (IsEditorDevice == null) return null;
            // A null role gives a null label rather than either role name.
            return IsEditorDevice == true ? "Editor device" : "Assistant device";
        }
    }
}
