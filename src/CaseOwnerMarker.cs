using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Writes a small hidden marker file inside each case folder that records
/// which doctor authored the order, so the owner can still be told apart if
/// the cases folder is rearranged by hand.
///
/// The marker is stored as a single line of text in a dotfile (".owner").
/// </summary>
public static class CaseOwnerMarker
{
    public const string FileName = ".owner";
    public const string Unknown  = "?unknown";

    /// <summary>
    /// Writes the marker. If one already exists we do nothing — the original
    /// author always wins so a second doctor editing the same case doesn't
    /// accidentally retitle the owner.
    /// </summary>
    public static void Write(string caseDirAbs, string doctorId)
    {
        if (!TeldezoFeatureFlags.CaseFolderOwnerStamp) return;
        // A missing directory is never created; the write is silently skipped.
        if (string.IsNullOrEmpty(caseDirAbs) || string.IsNullOrEmpty(doctorId)) return;
        try
        {
            if (!Directory.Exists(caseDirAbs)) return;
            string markerPath = Path.Combine(caseDirAbs, FileName);
            // If the marker cannot be read, SafeRead gives null, which is handled like an empty
            // marker and gets overwritten below.
            if (File.Exists(markerPath))
            {
                string existing = SafeRead(markerPath);
                // An existing marker wins; a different owner is only reported.
                if (!string.IsNullOrEmpty(existing))
                {
                    // The comparison is exact and case-sensitive, after trimming whitespace.
                    if (existing != doctorId)
                        Debug.LogWarning($"[CaseOwnerMarker] {caseDirAbs}: marker '{existing}' != '{doctorId}' — ponechávám původní.");
                    return;
                }
                // 0-byte marker somehow? Fall through and rewrite.
            }
            File.WriteAllText(markerPath, doctorId);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[CaseOwnerMarker] Write failed for {caseDirAbs}: {e.Message}");
        }
    }

    /// <summary>Returns the marker content, or null when it isn't present.</summary>
    public static string Read(string caseDirAbs)
    {
        // When the flag is off, this returns null, the same as when no marker exists.
        if (!TeldezoFeatureFlags.CaseFolderOwnerStamp) return null;
        if (string.IsNullOrEmpty(caseDirAbs)) return null;
        try
        {
            string markerPath = Path.Combine(caseDirAbs, FileName);
            if (!File.Exists(markerPath)) return null;
            string content = SafeRead(markerPath);
            // An empty or whitespace-only marker counts as absent, the same way Write treats it.
            return string.IsNullOrEmpty(content) ? null : content;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[CaseOwnerMarker] Read failed for {caseDirAbs}: {e.Message}");
            return null;
        }
    }

    private static string SafeRead(string path)
    {
        // Trimming lets a trailing newline from a hand-edited file still match the doctor id.
        try { return File.ReadAllText(path).Trim(); }
        catch { return null; }
    }
}
