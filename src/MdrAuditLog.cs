using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Audit trail for medical-device traceability: every event is appended as one line
/// (UTC time, event, details) to audit/mdr_audit.log under the app's data folder. Callers pass
/// no personal data (the patient name is logged only as a hash). A failed write is logged and
/// never stops the action being audited.
/// </summary>
public static class MdrAuditLog
{
    static readonly object fileLock = new object();

    public static void Log(string eventName, string details)
    {
        string line = DateTime.UtcNow.ToString("o") + "\t" + eventName + "\t" + (details ?? "");
        try
        {
            string dir = Path.Combine(Application.persistentDataPath, "audit");
            lock (fileLock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "mdr_audit.log"), line + "\n");
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[MdrAuditLog] Audit entry could not be written: " + e.Message);
        }
    }
}
