/*
 * Builds a binary file of named, type-tagged values in a uniquely named temporary ".part" file and
 * then moves it onto the target path. Callers construct the writer, call openFile, make any number
 * of write calls, and finish with writeStructureAndClose, or call abort on failure. Each write
 * goes through savePositionAndWriteDataType, which records the entry's byte offset under its name
 * in structureMap and then writes a short type tag before the payload. On close, the offset where
 * the data ends is patched into the header, and the name-to-offset table is appended there so a
 * reader can jump straight to any entry.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics;
using g3;
using gs;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class VisFileWriter
{
    private const int VIS_STRUCTURE_VERSION = 1;
    private string path;
    private string tempPath;
    private BinaryWriter bw;

    /// <summary>
    /// Maps each entry name to the absolute stream offset of its type tag. It fills during the
    /// write calls and is serialized as the trailing table by writeStructureAndClose.
    /// </summary>
    private Dictionary<string, long> structureMap = new Dictionary<string, long>();

    public int dataVersion => visDataVersion;

    private int visDataVersion;

    // When true, SMesh entries whose name starts with "History-" are written deflate-compressed.
    public bool compressHistorySMesh;

    // When true, mesh entries whose name doesn't start with "History-" are written deflate-compressed.
    public bool compressLiveMeshes;

    // Meshes smaller than this are stored uncompressed even if their flag is on.
    private const int MESH_COMPRESS_THRESHOLD = 65536;

    public VisFileWriter(string path, int visDataVersion)
    {
        this.path = path;
        this.visDataVersion = visDataVersion;
    }

    public void openFile()
    {
        var encoding = new System.Text.UTF8Encoding();
        // The random GUID suffix keeps temp names unique, so the file at path is left alone until
        // writeStructureAndClose succeeds.
        tempPath = path + "." + Guid.NewGuid().ToString("N") + ".part";
        bw = new BinaryWriter(File.Create(tempPath),encoding);
        bw.Write(VIS_STRUCTURE_VERSION);
        bw.Write(visDataVersion);
        // The header is an int structure version and an int data version (4 + 4 bytes), so this
        // 8-byte placeholder sits at offset 8. writeStructureAndClose seeks back to that offset to
        // store where the table begins.
        bw.Write( 0L ); // 8 sizeInBytes
    }

    /// <summary>
    /// Must follow openFile and all writes. Otherwise it only logs a warning and returns, without
    /// creating or replacing any file.
    /// </summary>
    public void writeStructureAndClose()
    {
        if (bw == null)
        {
            Debug.LogWarning("[VisFileWriter] writeStructureAndClose called but file was never opened — skipping.");
            return;
        }

        try
        {
            // The current position is the end of all entries and therefore the start of the table.
            // For example, the 16-byte header plus one int entry (2-byte tag + 4 bytes) gives 22.
            long structureSize = bw.BaseStream.Position;

            bw.BaseStream.Seek(8, SeekOrigin.Begin);
            bw.Write(structureSize);

            // Return to the end before writing the table. Staying at offset 16 after the patch
            // would overwrite the first entry.
            bw.BaseStream.Seek(structureSize,SeekOrigin.Begin);
            bw.Write(structureMap.Count);
            foreach (var x in structureMap)
            {
                // BinaryWriter writes strings as a 7-bit-encoded length followed by UTF-8 bytes,
                // using the encoding chosen in openFile. The offset follows as an 8-byte long.
                bw.Write(x.Key);
                bw.Write(x.Value);
            }

            bw.Flush();
        }
        finally
        {
            // The writer is closed even if the table write throws. In that case the exception
            // propagates before the move, tempPath stays set, and abort can still delete the
            // partial file.
            bw.Close();
            bw = null;
        }

        // File.Move without an overwrite argument throws if the destination exists, so any old
        // file is removed first.
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        File.Move(tempPath,path);
        tempPath = null;
    }
    
    /// <summary>
    /// Closes the writer and deletes the temp file, swallowing any error so it can run from cleanup
    /// code. Fields are nulled, so a second call does nothing.
    /// </summary>
    public void abort()
    {
        try
        {
            if (bw != null)
            {
                bw.Close();
            }
        }
        catch
        {
        }
        bw = null;
        
        try
        {
            if (tempPath != null && File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
        catch
        {
        }
        tempPath = null;
    }

    /// <summary>
    /// A name may be used once per file; a repeat throws before any byte is written. The recorded
    /// offset points at the tag, so a reader reads the 2-byte short first and then the payload.
    /// </summary>
    void savePositionAndWriteDataType(string name, VisDataType dataType)
    {
        if (structureMap.ContainsKey(name))
        {
            throw new Exception("Structure map already contains key for name: \"" + name + "\" of data type: " + dataType.ToString());
        }
        structureMap[name] = bw.BaseStream.Position;
        bw.Write((short) dataType);

    }
    
    public void write(Vector3 vector, string name)
    {
        savePositionAndWriteDataType(name,VisDataType.VECTOR3);
        bw.Write(vector);
    }

    public void write(Vector3f vector, string name)
    {
        savePositionAndWriteDataType(name,VisDataType.VECTOR3F);
        bw.Write(vector);
    }
    
    public void write(Vector3d vector, string name)
    {
        savePositionAndWriteDataType(name,VisDataType.VECTOR3D);
        bw.Write(vector);
    }

    public void write(Quaternion quaternion, string name)
    {
        savePositionAndWriteDataType(name,VisDataType.QUATERNION);
        bw.Write(quaternion);
    }

    public void write(Quaternionf quaternion, string name)
    {
        savePositionAndWriteDataType(name,VisDataType.QUATERNIONF);
        bw.Write(quaternion);
    }

    public void write(Quaterniond quaternion, string name)
    {
        savePositionAndWriteDataType(name,VisDataType.QUATERNIOND);
        bw.Write(quaternion);
    }
    
    public void write(int number, string name) {
        savePositionAndWriteDataType(name,VisDataType.INT);
        bw.Write(number);
    }
    
    public void write(float number, string name) 
    {
        savePositionAndWriteDataType(name,VisDataType.FLOAT);
        bw.Write(number);
    }
    
    public void write(double number, string name)
    {
        savePositionAndWriteDataType(name,VisDataType.DOUBLE);
        bw.Write(number);
    }
    
    public void write(char number, string name) 
    {
        savePositionAndWriteDataType(name,VisDataType.CHAR);
        bw.Write(number);
    }
    
    public void write(byte number, string name) 
    {
        savePositionAndWriteDataType(name,VisDataType.BYTE);
        bw.Write(number);
    }
    
    public void write(bool val, string name) 
    {
        savePositionAndWriteDataType(name,VisDataType.BOOLEAN);
        bw.Write(val);
    }

    /// <summary>
    /// Only non-"History-" DMesh entries can be compressed, and only when compressLiveMeshes is
    /// set. History DMesh entries always take the direct path. The mesh is serialized to memory
    /// first so writeMeshBlock can check its size before picking a tag.
    /// </summary>
    public void write(DMesh3 mesh, string name)
    {
        if (compressLiveMeshes && !name.StartsWith("History-"))
        {
            byte[] raw;
            using (MemoryStream buffer = new MemoryStream())
            {
                // Disposing the inner writer flushes it into the buffer. ToArray still works after
                // the MemoryStream has been closed by that disposal.
                using (BinaryWriter bufferWriter = new BinaryWriter(buffer))
                {
                    bufferWriter.Write(mesh);
                }
                raw = buffer.ToArray();
            }
            writeMeshBlock(raw, name, VisDataType.DMESH, VisDataType.DMESH_COMPRESSED);
            return;
        }
        savePositionAndWriteDataType(name, VisDataType.DMESH);
        bw.Write(mesh);
    }

    public void write(SMesh mesh, string name)
    {
        // "History-" SMesh entries follow compressHistorySMesh and all other SMesh entries follow
        // compressLiveMeshes.
        bool shouldCompress = name.StartsWith("History-")
            ? compressHistorySMesh
            : compressLiveMeshes;
        if (shouldCompress)
        {
            byte[] raw;
            using (MemoryStream buffer = new MemoryStream())
            {
                using (BinaryWriter bufferWriter = new BinaryWriter(buffer))
                {
                    bufferWriter.Write(mesh);
                }
                raw = buffer.ToArray();
            }
            writeMeshBlock(raw, name, VisDataType.SMESH, VisDataType.SMESH_COMPRESSED);
            return;
        }
        savePositionAndWriteDataType(name, VisDataType.SMESH);
        bw.Write(mesh);
    }

    // Layout: type tag, [plain path] raw bytes; [compressed path] rawLength, compressedLength,
    // deflate payload. Tag picks plain vs compressed at read time; blocks below the threshold skip compression.
    private void writeMeshBlock(byte[] raw, string name, VisDataType plainType, VisDataType compressedType)
    {
        // For example, a 40,000-byte mesh is below 65,536, so it gets the plain tag and its bytes
        // are written with no length prefix. The reader must parse them as a mesh directly.
        if (raw.Length < MESH_COMPRESS_THRESHOLD)
        {
            savePositionAndWriteDataType(name, plainType);
            bw.Write(raw);
            return;
        }

        savePositionAndWriteDataType(name, compressedType);
        byte[] compressed;
        using (MemoryStream compressedBuffer = new MemoryStream())
        {
            // Disposing the DeflateStream writes the final compressed block, which is why ToArray
            // runs only after this using ends. leaveOpen keeps compressedBuffer usable for that
            // call.
            using (DeflateStream deflate = new DeflateStream(compressedBuffer, CompressionLevel.Fastest, leaveOpen: true))
            {
                deflate.Write(raw, 0, raw.Length);
            }
            compressed = compressedBuffer.ToArray();
        }
        // The uncompressed length lets the reader size its output buffer, and the compressed
        // length says how many payload bytes follow. For a 200,000-byte mesh, the value 200,000
        // comes first.
        bw.Write(raw.Length);
        bw.Write(compressed.Length);
        bw.Write(compressed);
    }

    /// <summary>
    /// Stores only each vertex's id after the count, so reading needs the vertices already
    /// available to map ids back.
    /// </summary>
    public void writeByIds(List<Vrtx> vrtxes, string name)
    {
        savePositionAndWriteDataType(name,VisDataType.LIST_VRTX_BY_ID);
        bw.Write(vrtxes.Count);
        foreach (var vrtx in vrtxes)
        {
            bw.Write(vrtx.id);
        }
    }

    /// <summary>
    /// Count-prefixed layout: an int length, then each int. A null array throws after the tag is
    /// written and the name is recorded.
    /// </summary>
    public void write(int[] intArray, string name)
    {
        savePositionAndWriteDataType(name,VisDataType.ARRAY_INT);
        bw.Write(intArray.Length);
        for (int i = 0; i < intArray.Length; i++)
        {
            bw.Write(intArray[i]);
        }
    }

    /// <summary>
    /// Each movement writes four values with no per-item tag, so the reader must use this order:
    /// fromPos, toPos, fromRot, toRot.
    /// </summary>
    public void write(List<ToothTimelineMovement> movements, string name)
    {
        savePositionAndWriteDataType(name, VisDataType.LIST_TOOTH_TIMELINE_MOVEMENT);
        bw.Write(movements.Count);
        foreach (var movement in movements)
        {
            bw.Write(movement.fromPos);
            bw.Write(movement.toPos);
            bw.Write(movement.fromRot);
            bw.Write(movement.toRot);
        }
    }

    /// <summary>
    /// Writes the outer array length, then for each dictionary its count and, per pair, the key
    /// followed by distance, weight and simpleDistance. An empty dictionary contributes only its 0
    /// count.
    /// </summary>
    public void write(Dictionary<int, JawGumProcessor.ToothDeformationBond>[] deformations, string name)
    {
        savePositionAndWriteDataType(name, VisDataType.ARRAY_DICTIONARY_TOOTH_DEFORMATION_BOND);
        bw.Write(deformations.Length);
        for (int i = 0; i < deformations.Length; i++)
        {
            Dictionary<int, JawGumProcessor.ToothDeformationBond> deformation = deformations[i];
            bw.Write(deformation.Count);
            foreach (var x in deformation)
            {
                bw.Write(x.Key);
                bw.Write(x.Value.distance);
                bw.Write(x.Value.weight);
                bw.Write(x.Value.simpleDistance);
            }
        }
    }

    /// <summary>
    /// Stored under the CONFIG tag as six speeds in fixed order with no names, so reader and writer
    /// must keep the same sequence.
    /// </summary>
    public void write(AlignerSpeedModel speedModel, string name)
    {
        savePositionAndWriteDataType(name,VisDataType.CONFIG);
        bw.Write(speedModel.updownSpeed);
        bw.Write(speedModel.inOutSpeed);
        bw.Write(speedModel.rightLeftSpeed);
        bw.Write(speedModel.rotationSpeed);
        bw.Write(speedModel.inclinationSpeed);
        bw.Write(speedModel.torqueSpeed);
    }
    
    public void write(DateTime datetime, string name)
    {
        savePositionAndWriteDataType(name,VisDataType.DATE_TIME);
        // The "o" round-trip format keeps full tick precision and the DateTime kind or offset, so
        // parsing restores the same value.
        bw.Write(datetime.ToString("o"));
    }
    
    public void write(string text, string name)
    {
        savePositionAndWriteDataType(name,VisDataType.STRING);
        bw.Write(text);
    }

    public void write(Matrix4x4 matrix, string name)
    {
        // Written row by row (m00..m03, then m10..m13, and so on) as 16 floats, 64 bytes in all.
        savePositionAndWriteDataType(name,VisDataType.MATRIX_4X4);
        bw.Write(matrix.m00);
        bw.Write(matrix.m01);
        bw.Write(matrix.m02);
        bw.Write(matrix.m03);
        
        bw.Write(matrix.m10);
        bw.Write(matrix.m11);
        bw.Write(matrix.m12);
        bw.Write(matrix.m13);
        
        bw.Write(matrix.m20);
        bw.Write(matrix.m21);
        bw.Write(matrix.m22);
        bw.Write(matrix.m23);
        
        bw.Write(matrix.m30);
        bw.Write(matrix.m31);
        bw.Write(matrix.m32);
        bw.Write(matrix.m33);
    }

    /// <summary>
    /// The list overloads share one layout: an int count, then each element with no per-element
    /// tag. An empty list writes only 0.
    /// </summary>
    public void write(List<Vector2> vectors, string name)
    {
        savePositionAndWriteDataType(name, VisDataType.LIST_VECTOR2);
        bw.Write(vectors.Count);
        foreach (var v in vectors) bw.Write(v);
    }

    public void write(List<Vector2f> vectors, string name)
    {
        savePositionAndWriteDataType(name, VisDataType.LIST_VECTOR2F);
        bw.Write(vectors.Count);
        foreach (var v in vectors) bw.Write(v);
    }

    public void write(List<Vector2d> vectors, string name)
    {
        savePositionAndWriteDataType(name, VisDataType.LIST_VECTOR2D);
        bw.Write(vectors.Count);
        foreach (var v in vectors) bw.Write(v);
    }

    public void write(List<Vector3> vectors, string name)
    {
        savePositionAndWriteDataType(name, VisDataType.LIST_VECTOR3);
        bw.Write(vectors.Count);
        foreach (var v in vectors) bw.Write(v);
    }

    public void write(List<Vector3f> vectors, string name)
    {
        savePositionAndWriteDataType(name, VisDataType.LIST_VECTOR3F);
        bw.Write(vectors.Count);
        foreach (var v in vectors) bw.Write(v);
    }

    public void write(List<Vector3d> vectors, string name)
    {
        savePositionAndWriteDataType(name, VisDataType.LIST_VECTOR3D);
        bw.Write(vectors.Count);
        foreach (var v in vectors) bw.Write(v);
    }

    public void write(List<Vector4> vectors, string name)
    {
        savePositionAndWriteDataType(name, VisDataType.LIST_VECTOR4);
        bw.Write(vectors.Count);
        foreach (var v in vectors) bw.Write(v);
    }

    public void write(List<Vector4f> vectors, string name)
    {
        savePositionAndWriteDataType(name, VisDataType.LIST_VECTOR4F);
        bw.Write(vectors.Count);
        foreach (var v in vectors) bw.Write(v);
    }

    public void write(List<Vector4d> vectors, string name)
    {
        savePositionAndWriteDataType(name, VisDataType.LIST_VECTOR4D);
        bw.Write(vectors.Count);
        foreach (var v in vectors) bw.Write(v);
    }

    public void write(List<bool> bools, string name)
    {
        savePositionAndWriteDataType(name, VisDataType.LIST_BOOL);
        bw.Write(bools.Count);
        // Each bool is one byte.
        foreach (var b in bools) bw.Write(b);
    }

    public void write(List<Quaternion> quaternions, string name)
    {
        savePositionAndWriteDataType(name, VisDataType.LIST_QUATERNION);
        bw.Write(quaternions.Count);
        foreach (var q in quaternions) bw.Write(q);
    }
}
