/*
 * Detects which blocks of a VIS file changed since a baseline and carries just those bytes over to
 * another copy of the file. The file starts with a 16-byte header whose last 8 bytes give the
 * offset of a table of block names and start offsets; each block runs from its offset to the next
 * block's offset, and the last one ends where the table begins. SnapshotAfterLoad records each
 * block's offset and bytes, BuildPatch rereads the file and packs differing blocks into a patch,
 * and the static ApplyPatch overwrites those byte ranges in place. A patch applies only if the
 * receiver's file is long enough to hold every block at its offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Snapshot-based VIS patch builder.
///
/// Each block is read from disk into its own byte[], so snapshots are
/// independent of any later writes to the file.
///
/// USAGE:
///   1. On mesh load:  builder.SnapshotAfterLoad(visPath);
///   2. After saving CF adjustment: byte[] patch = builder.BuildPatch(visPath);
///      → transmit `patch`
///   3. Receiving a patch: VisPatchBuilder.ApplyPatch(visPath, patchBytes);
/// </summary>
public class VisPatchBuilder
{
    /// <summary>
    /// Written as four ASCII bytes at the start of every patch and checked first by
    /// DeserializePatch.
    /// </summary>
    private const string MAGIC = "VISP";

    // TSeg -> (visOffset, rawBytes as independent copy)
    private Dictionary<string, (long offset, byte[] data)> _snap =
        new Dictionary<string, (long, byte[])>();

    // ──────────────────────────────────────────────────────────
    //  Snapshot
    // ──────────────────────────────────────────────────────────

    public void SnapshotAfterLoad(string visPath)
    {
        // Cleared first so a missing or unreadable file leaves an empty snapshot, which makes
        // BuildPatch return null until a later snapshot succeeds.
        _snap.Clear();
        if (!File.Exists(visPath)) return;

        try
        {
            using (var br = new BinaryReader(File.OpenRead(visPath), Encoding.UTF8, false))
            {
                br.ReadInt32(); // formatVersion
                br.ReadInt32(); // endian marker
                long tocOffset = br.ReadInt64();

                br.BaseStream.Seek(tocOffset, SeekOrigin.Begin);
                // Each table entry is a length-prefixed string as BinaryWriter writes it, followed
                // by an 8-byte block offset.
                int tocEntries = br.ReadInt32();
                var toc = new List<(string name, long offset)>();
                for (int i = 0; i < tocEntries; i++)
                {
                    string name   = br.ReadString();
                    long   offset = br.ReadInt64();
                    toc.Add((name, offset));
                }

                // Sort by offset so we can read each block accurately
                toc.Sort((a, b) => a.offset.CompareTo(b.offset));

                // Example: blocks at 16 and 116 with the table at 166 give lengths 100 and 50. A
                // duplicate name overwrites the earlier entry in the dictionary, and the cast
                // limits each block to int range.
                for (int i = 0; i < toc.Count; i++)
                {
                    long start  = toc[i].offset;
                    long end    = i + 1 < toc.Count ? toc[i + 1].offset : tocOffset;
                    int  length = (int)(end - start);

                    br.BaseStream.Seek(start, SeekOrigin.Begin);
                    byte[] data = br.ReadBytes(length); // fresh, independent copy

                    _snap[toc[i].name] = (start, data);
                }

                Debug.Log($"[VisPatchBuilder] Snapshot: {_snap.Count} blocks from {visPath}");
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[VisPatchBuilder] Snapshot failed: " + e.Message);
            // Any read error, including a truncated table, discards partial results so a
            // half-filled snapshot is never diffed against.
            _snap.Clear();
        }
    }

    // ──────────────────────────────────────────────────────────
    //  Build patch
    // ──────────────────────────────────────────────────────────

    /// <summary>
    /// Returns null if nothing changed, else returns serialized patch bytes.
    /// </summary>
    public byte[] BuildPatch(string newVisPath)
    {
        // Without a baseline there is nothing to compare, so null here means either no change or
        // no snapshot.
        if (!File.Exists(newVisPath) || _snap.Count == 0)
            return null;

        var changed = new List<(string name, long offset, byte[] data)>();

        try
        {
            using (var br = new BinaryReader(File.OpenRead(newVisPath), Encoding.UTF8, false))
            {
                br.ReadInt32();
                br.ReadInt32();
                long tocOffset = br.ReadInt64();
                br.BaseStream.Seek(tocOffset, SeekOrigin.Begin);
                int tocEntries = br.ReadInt32();

                var toc = new List<(string name, long offset)>();
                for (int i = 0; i < tocEntries; i++)
                    toc.Add((br.ReadString(), br.ReadInt64()));

                toc.Sort((a, b) => a.offset.CompareTo(b.offset));
                // A different block count alone forces the header and table into the patch, which
                // also covers blocks removed since the snapshot.
                bool layoutChanged = toc.Count != _snap.Count;

                for (int i = 0; i < toc.Count; i++)
                {
                    string name   = toc[i].name;
                    long   start  = toc[i].offset;
                    long   end    = i + 1 < toc.Count ? toc[i+1].offset : tocOffset;
                    int    length = (int)(end - start);

                    br.BaseStream.Seek(start, SeekOrigin.Begin);
                    byte[] current = br.ReadBytes(length); // fresh copy from disk

                    // Blocks missing from the snapshot count as moved and dirty; known blocks are
                    // sent if their offset, length or any byte differs. Example: if one byte
                    // inside block B at 116 changed and nothing moved, only B is sent, without
                    // header or table.
                    bool isDirty = true;
                    bool moved   = true;
                    if (_snap.TryGetValue(name, out var snap))
                    {
                        moved   = snap.offset != start || snap.data.Length != current.Length;
                        isDirty = moved || !BytesEqual(snap.data, current);
                    }
                    layoutChanged |= moved;

                    if (isDirty)
                        changed.Add((name, start, current));
                }

                // When blocks moved or resized, the header and table are sent too so the
                // receiver's layout matches.
                if (layoutChanged)
                {
                    br.BaseStream.Seek(0, SeekOrigin.Begin);
                    // The header is the fixed 16 bytes at the start; the table entry spans from
                    // tocOffset to the end of the file, so any bytes after the table travel with
                    // it.
                    changed.Add(("#header", 0, br.ReadBytes(16)));
                    br.BaseStream.Seek(tocOffset, SeekOrigin.Begin);
                    changed.Add(("#toc", tocOffset, br.ReadBytes((int)(br.BaseStream.Length - tocOffset))));
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[VisPatchBuilder] BuildPatch failed: " + e.Message);
            return null;
        }

        if (changed.Count == 0)
        {
            Debug.Log("[VisPatchBuilder] No changes detected — no patch needed.");
            return null;
        }

        Debug.Log($"[VisPatchBuilder] {changed.Count} block(s) changed. Building patch...");
        // _snap is not refreshed here, so repeated calls keep comparing against the last
        // SnapshotAfterLoad.
        return SerializePatch(changed);
    }

    // ──────────────────────────────────────────────────────────
    //  Apply patch (static, called on receiver side)
    // ──────────────────────────────────────────────────────────

    public static void ApplyPatch(string visPath, byte[] patchBytes)
    {
        // A missing file or empty patch is ignored silently; other failures are logged by the
        // catch below instead of being thrown.
        if (!File.Exists(visPath) || patchBytes == null || patchBytes.Length == 0) return;

        try
        {
            var entries = DeserializePatch(patchBytes);
            if (entries == null || entries.Count == 0)
            {
                Debug.Log("[VisPatchBuilder] Empty patch — nothing to apply.");
                return;
            }

            // Open for writing so we can seek and replace bytes in-place
            using (var fs = File.OpenWrite(visPath))
            using (var bw = new BinaryWriter(fs, Encoding.UTF8, false))
            {
                // Every entry is checked before anything is written, so one out-of-range block
                // aborts the whole patch and leaves the file untouched. Example: with a 1000-byte
                // file, a 20-byte block at offset 990 fails because 20 > 1000 - 990.
                long fileLength = fs.Length;
                foreach (var (name, offset, data) in entries)
                {
                    if (data == null || offset < 0 || offset > fileLength || data.Length > fileLength - offset)
                    {
                        Debug.LogError($"[VisPatchBuilder] Patch block '{name}' lies outside {visPath} — patch not applied.");
                        return;
                    }
                }

                // File.OpenWrite does not truncate, so bytes outside the patched ranges keep their
                // old values, and the checks above keep the file length unchanged.
                foreach (var (name, offset, data) in entries)
                {
                    bw.BaseStream.Seek(offset, SeekOrigin.Begin);
                    bw.Write(data); // writes exactly data.Length bytes at that offset
                }

                Debug.Log($"[VisPatchBuilder] Applied {entries.Count} block(s) to {visPath}");
            }
        }
        catch (Exception e)
        {
            Debug.LogError("[VisPatchBuilder] ApplyPatch failed: " + e.Message);
        }
    }

    // ──────────────────────────────────────────────────────────
    //  Serialization helpers
    // ──────────────────────────────────────────────────────────

    private byte[] SerializePatch(List<(string name, long offset, byte[] data)> entries)
    {
        using (var ms = new MemoryStream())
        using (var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            // Layout, little-endian as BinaryWriter writes it: 4 magic bytes, an int32 entry
            // count, then per entry a ushort name length, the UTF-8 name, an int64 file offset, an
            // int32 data length and the data.
            bw.Write(Encoding.ASCII.GetBytes(MAGIC));
            bw.Write(entries.Count);

            foreach (var (name, offset, data) in entries)
            {
                byte[] nameBytes = Encoding.UTF8.GetBytes(name);
                bw.Write((ushort)nameBytes.Length);
                bw.Write(nameBytes);
                bw.Write(offset);
                bw.Write(data.Length);
                bw.Write(data);
            }

            return ms.ToArray();
        }
    }

    private static List<(string name, long offset, byte[] data)> DeserializePatch(byte[] bytes)
    {
        var entries = new List<(string, long, byte[])>();
        using (var ms = new MemoryStream(bytes))
        using (var br = new BinaryReader(ms, Encoding.UTF8, leaveOpen: true))
        {
            // ReadBytes returns fewer bytes on short input instead of throwing, so a patch under 4
            // bytes fails this comparison.
            string magic = Encoding.ASCII.GetString(br.ReadBytes(4));
            if (magic != MAGIC)
            {
                Debug.LogError("[VisPatchBuilder] Invalid patch file — bad magic bytes.");
                return null;
            }
            int count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int    nameLen = br.ReadUInt16();
                string name    = Encoding.UTF8.GetString(br.ReadBytes(nameLen));
                long   offset  = br.ReadInt64();
                int    dataLen = br.ReadInt32();
                byte[] data    = br.ReadBytes(dataLen);
                // ReadBytes stops at the end of the stream, so a short array means the patch was
                // cut off; fixed-size reads such as ReadInt64 throw instead and are caught in
                // ApplyPatch.
                if (data.Length != dataLen)
                {
                    Debug.LogError("[VisPatchBuilder] Invalid patch file — truncated block data.");
                    return null;
                }
                entries.Add((name, offset, data));
            }
        }
        return entries;
    }

    private static bool BytesEqual(byte[] a, byte[] b)
    {
        // Length is compared first so the loop never indexes past the shorter array.
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }
}
