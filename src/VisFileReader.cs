/*
 * Reads a file of named, typed entries by random access. openFile reads a header of two int32
 * versions and an int64 offset, then loads the trailing structure map, which pairs each entry name
 * with a stream position. Each read method looks its name up in that map, seeks there, checks the
 * int16 type tag against the kind it expects, and decodes the payload from the same BinaryReader.
 * Because every read seeks first, entries can be read in any order, but openFile must run before
 * any read and close releases the stream. Mesh entries may be stored plain or deflate-compressed,
 * and some counts are checked against the bytes left in the stream.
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

public class VisFileReader
{
    /// <summary>
    /// Copied from the header by openFile and stored without being compared to any expected value.
    /// </summary>
    public int visStructureVersion;
    public int visDataVersion;
    private string path;
    /// <summary>
    /// This is the one reader every method shares, and each read moves its position. Calls
    /// interleaved from several threads would therefore disturb each other's entries.
    /// </summary>
    private BinaryReader br;
	
    /// <summary>
    /// Absolute offset of the structure map, taken from header bytes 8 to 15.
    /// </summary>
    private long structureMapOffset;
    /// <summary>
    /// Maps each entry name to the absolute position of its int16 type tag. loadStructureMap fills
    /// it once per openFile.
    /// </summary>
    private Dictionary<string, long> structureMap = new Dictionary<string, long>();

    /// <summary>
    /// Holds every name passed to a read method. It is recorded before the lookup, so names that
    /// turned out to be missing appear too. Only printReport reads it.
    /// </summary>
    private HashSet<string> usedKeys = new HashSet<string>();

    public VisFileReader(string path)
    {
        this.path = path;
    }
    
    public void openFile()
    {
        var encoding = new System.Text.UTF8Encoding();
        // Strings are length-prefixed UTF-8, matching the encoding the writer uses.
        br = new BinaryReader(File.OpenRead(path),encoding);
        visStructureVersion = br.ReadInt32();
        visDataVersion = br.ReadInt32();
        // Header layout: int32 structure version at offset 0, int32 data version at 4, int64 map
        // offset at 8.
        structureMapOffset = br.ReadInt64();
        loadStructureMap();
    }

    private void loadStructureMap()
    {
        // The map sits after all entries. Leaving the stream here is harmless because every read
        // method seeks to its own entry.
        br.BaseStream.Seek(structureMapOffset,SeekOrigin.Begin);
        int structureMapSize = br.ReadInt32();
        structureMap.Clear();
        for (int i = 0; i < structureMapSize; i++)
        {
            // Each map pair is a length-prefixed string and an int64 position. Dictionary.Add
            // throws ArgumentException if a name repeats.
            string key = br.ReadString();
            long value = br.ReadInt64();
            structureMap.Add(key,value);
        }
    }
    
    public void close()
    {
        br.Close();
    }

    /// <summary>
    /// Lets callers test for optional entries first, because the read methods throw on a missing
    /// name.
    /// </summary>
    public bool hasKey(string name)
    {
        return structureMap.ContainsKey(name);
    }
    
    /// <summary>
    /// Leaves the stream just past the two-byte tag of the named entry, ready for its payload.
    /// Throws KeyNotFoundException when the name is absent and InvalidDataException when the stored
    /// tag differs, so bytes are never decoded as the wrong kind.
    /// </summary>
    void seekToPositionAndCheckDataType(string name, VisDataType dataType)
    {
        usedKeys.Add(name);
        if (structureMap.ContainsKey(name))
        {
            br.BaseStream.Seek(structureMap[name],SeekOrigin.Begin);
            VisDataType loadedType = (VisDataType) br.ReadInt16();
            if (loadedType != dataType)
            {
                throw new InvalidDataException("Data type mismatch Loaded type: " 
                                    + loadedType.ToString() + " - Expected: " 
                                    + dataType.ToString() + " - name: \"" + name + "\"");
            }
        }
        else
        {
            throw new KeyNotFoundException("Current vis file doesn't contain entry for \"" + name +
                                           "\" [" + dataType.ToString() + "]");
        }
    }
    
    /// <summary>
    /// The Conditional attribute removes calls to this method at compile time unless
    /// TELDEZO_VERBOSE is defined.
    /// </summary>
    [Conditional("TELDEZO_VERBOSE")]
    public void printReport()
    {
        string str = "";
        foreach (var x in structureMap)
        {
            str += x.Key + " :: " + x.Value + "\n";
        }

        Debug.Log("Read VIS file report\nStructure:\n" + str);
        
        str = "";
        str += "Used keys:\n";
        foreach (var x in usedKeys)
        {
            str += x + "\n";
        }
        Debug.Log("Read VIS file report\n" + str);
    }
    
    /// <summary>
    /// Each scalar reader seeks, checks the tag, then reads a fixed-size payload with a
    /// BinaryReader extension call such as ReadVector3.
    /// </summary>
    public Vector3 readVector3(string name)
    {
        seekToPositionAndCheckDataType(name,VisDataType.VECTOR3);
        return br.ReadVector3();
    }

    public Vector3f readVector3f(string name)
    {
        seekToPositionAndCheckDataType(name,VisDataType.VECTOR3F);
        return br.ReadVector3f();
    }
    
    public Vector3d readVector3d(string name)
    {
        seekToPositionAndCheckDataType(name,VisDataType.VECTOR3D);
        return br.ReadVector3d();
    }
    
    public Quaternion readQuaternion(string name)
    {
        seekToPositionAndCheckDataType(name,VisDataType.QUATERNION);
        return br.ReadQuaternion();
    }
    
    public Quaterniond readQuaternionD(string name)
    {
        seekToPositionAndCheckDataType(name,VisDataType.QUATERNIOND);
        return br.ReadQuaternionD();
    }

    public Quaternionf readQuaternionF(string name)
    {
        seekToPositionAndCheckDataType(name,VisDataType.QUATERNIONF);
        return br.ReadQuaternionF();
    }
    
    public int readInt(string name)
    {
        seekToPositionAndCheckDataType(name,VisDataType.INT);
        return br.ReadInt32();
    }
    
    public float readFloat(string name) 
    {
        seekToPositionAndCheckDataType(name,VisDataType.FLOAT);
        return br.ReadSingle();
    }
    
    public double readDouble(string name) 
    {
        seekToPositionAndCheckDataType(name,VisDataType.DOUBLE);
        return br.ReadDouble();
    }
    
    /// <summary>
    /// Decodes one character with the UTF-8 encoding given in openFile, so it may consume more than
    /// one byte.
    /// </summary>
    public char readChar(string name) 
    {
        seekToPositionAndCheckDataType(name,VisDataType.CHAR);
        return br.ReadChar();
    }
    
    public byte readByte(string name) 
    {
        seekToPositionAndCheckDataType(name,VisDataType.BYTE);
        return br.ReadByte();
    }
    
    public bool readBoolean(string name) 
    {
        seekToPositionAndCheckDataType(name,VisDataType.BOOLEAN);
        return br.ReadBoolean();
    }

    /// <summary>
    /// Accepts either tag. A plain mesh decodes straight from br. A compressed one is inflated into
    /// memory and decoded from a separate reader, which the using block disposes.
    /// </summary>
    public DMesh3 readDMesh3(string name)
    {
        VisDataType type = seekToPositionAndGetDataType(name, VisDataType.DMESH, VisDataType.DMESH_COMPRESSED);
        if (type == VisDataType.DMESH) return br.ReadDMesh3();
        using (BinaryReader inflated = inflateMeshBlock()) return inflated.ReadDMesh3();
    }

    public SMesh readSMesh(string name)
    {
        VisDataType type = seekToPositionAndGetDataType(name, VisDataType.SMESH, VisDataType.SMESH_COMPRESSED);
        if (type == VisDataType.SMESH) return br.ReadSMesh();
        using (BinaryReader inflated = inflateMeshBlock()) return inflated.ReadSMesh();
    }

    // Reads the raw and compressed lengths that follow the type tag, inflates the payload into
    // a MemoryStream and returns a BinaryReader over it; the caller disposes the reader.
    private BinaryReader inflateMeshBlock()
    {
        int rawLength = br.ReadInt32();
        int compressedLength = br.ReadInt32();
        // Rejects negative lengths and a compressed length larger than what remains in the file.
        // ReadBytes below is therefore never asked for more bytes than the file holds.
        if (rawLength < 0 || compressedLength < 0 || compressedLength > remainingBytes())
        {
            throw new InvalidDataException("Invalid compressed mesh block lengths: raw " + rawLength
                                           + " - compressed " + compressedLength);
        }
        byte[] compressed = br.ReadBytes(compressedLength);
        MemoryStream output = new MemoryStream();
        using (MemoryStream input = new MemoryStream(compressed))
        using (DeflateStream inflate = new DeflateStream(input, CompressionMode.Decompress))
        {
            // Inflates in 81920-byte chunks, never asking for more than is still owed. For
            // rawLength 100000 the first read asks for up to 81920 and the next for up to 18080. A
            // short Read simply loops again.
            byte[] buffer = new byte[81920];
            long remaining = rawLength;
            int read;
            while (remaining > 0
                   && (read = inflate.Read(buffer, 0, (int) Math.Min(buffer.Length, remaining))) > 0)
            {
                output.Write(buffer, 0, read);
                remaining -= read;
            }
            // Fails if the stream ended early, leaving output shorter than rawLength. Also fails
            // if data follows the declared length, which the one-byte probe detects.
            if (output.Length != rawLength || inflate.Read(buffer, 0, 1) > 0)
            {
                throw new InvalidDataException("Compressed mesh block does not match its declared length: "
                                               + rawLength);
            }
        }
        // Rewinds so the mesh decoder starts at the first inflated byte.
        output.Position = 0;
        return new BinaryReader(output);
    }

    private long remainingBytes()
    {
        return br.BaseStream.Length - br.BaseStream.Position;
    }

    /// <summary>
    /// Reads an int32 count and rejects it when negative or when it cannot fit in what remains at
    /// minBytesPerItem bytes per item. With 40 bytes left and 4 bytes per item, 10 passes and 11
    /// fails.
    /// </summary>
    private int readCount(int minBytesPerItem)
    {
        int count = br.ReadInt32();
        if (count < 0 || count > remainingBytes() / minBytesPerItem)
        {
            throw new InvalidDataException("Invalid element count: " + count);
        }
        return count;
    }

    /// <summary>
    /// Two-tag form of seekToPositionAndCheckDataType. It returns the tag it found so the caller
    /// can choose plain or compressed decoding. The missing-key message names only typeA.
    /// </summary>
    private VisDataType seekToPositionAndGetDataType(string name, VisDataType typeA, VisDataType typeB)
    {
        usedKeys.Add(name);
        if (structureMap.ContainsKey(name))
        {
            br.BaseStream.Seek(structureMap[name],SeekOrigin.Begin);
            VisDataType loadedType = (VisDataType) br.ReadInt16();
            if (loadedType != typeA && loadedType != typeB)
            {
                throw new InvalidDataException("Data type mismatch Loaded type: "
                                               + loadedType.ToString() + " - Expected: "
                                               + typeA.ToString() + " or " + typeB.ToString()
                                               + " - name: \"" + name + "\"");
            }
            return loadedType;
        }
        throw new KeyNotFoundException("Current vis file doesn't contain entry for \"" + name +
                                       "\" [" + typeA.ToString() + "]");
    }
    
    /// <summary>
    /// Payload is an int32 count followed by int32 vertex ids. Each id is resolved through
    /// allVrtxes, so an id absent there throws KeyNotFoundException. Order and repeats are kept as
    /// stored.
    /// </summary>
    public List<Vrtx> readListVrtxByIds(Dictionary<int, Vrtx> allVrtxes, string name)
    {
        seekToPositionAndCheckDataType(name,VisDataType.LIST_VRTX_BY_ID);
        List<Vrtx> output = new List<Vrtx>();
        int size = br.ReadInt32();
        for (int i = 0; i < size; i++)
        {
            output.Add(allVrtxes[br.ReadInt32()]);
        }

        return output;
    }

    public int[] readIntArray(string name)
    {
        seekToPositionAndCheckDataType(name,VisDataType.ARRAY_INT);
        // Each element is a 4-byte int32, so that is the minimum size per item.
        int length = readCount(4);
        int[] output = new int[length];
        for (int i = 0; i < length; i++)
        {
            output[i] = br.ReadInt32();
        }

        return output;
    }

    public List<ToothTimelineMovement> readToothTimelineMovements(string name)
    {
        seekToPositionAndCheckDataType(name, VisDataType.LIST_TOOTH_TIMELINE_MOVEMENT);
        int length = br.ReadInt32();
        List<ToothTimelineMovement> output = new List<ToothTimelineMovement>();
        for (int i = 0; i < length; i++)
        {
            output.Add(new ToothTimelineMovement(
                br.ReadVector3(),br.ReadVector3(),br.ReadQuaternion(),br.ReadQuaternion()
                ));
        }

        return output;
    }

    public Dictionary<int, JawGumProcessor.ToothDeformationBond>[] readArrayDictionaryToothDeformationBonds(string name)
    {
        seekToPositionAndCheckDataType(name, VisDataType.ARRAY_DICTIONARY_TOOTH_DEFORMATION_BOND);
        // 4 bytes is the smallest possible dictionary: its own int32 size with no pairs.
        int length = readCount(4);
        Dictionary<int, JawGumProcessor.ToothDeformationBond>[] output = new Dictionary<int, JawGumProcessor.ToothDeformationBond>[length];
        for (int i = 0; i < length; i++)
        {
            output[i] = new Dictionary<int, JawGumProcessor.ToothDeformationBond>();
            int size = br.ReadInt32();
            for (int j = 0; j < size; j++)
            {
                // Each pair is 16 bytes: an int32 key, then distance, weight and simpleDistance as
                // floats. The constructor takes weight first, so its argument order differs from
                // the file order. A repeated key overwrites the earlier bond.
                int key = br.ReadInt32();
                float distance = br.ReadSingle();
                float weight = br.ReadSingle();
                float simpleDistance = br.ReadSingle();
                output[i][key] = new JawGumProcessor.ToothDeformationBond(weight,distance,simpleDistance);
            }
        }
        
        return output;
    }

    /// <summary>
    /// Returns null instead of throwing when the name is absent, and logs the exception. A tag
    /// mismatch or a short read still propagates.
    /// </summary>
    public AlignerSpeedModel readConfig(string name)
    {
        try
        {
            seekToPositionAndCheckDataType(name,VisDataType.CONFIG);
            // Six floats in a fixed order that must match the writer's order.
            float updown = br.ReadSingle();
            float inOut = br.ReadSingle();
            float rightLeft = br.ReadSingle();
            float rotation = br.ReadSingle();
            float inclination = br.ReadSingle();
            float torque = br.ReadSingle();
            return new AlignerSpeedModel(
                updown,inOut,rightLeft,rotation,inclination,torque
                );
        }
        catch (KeyNotFoundException e)
        {
            Debug.Log("Could not read alignerSpeedmodel "+e);
        }

        return null;
    }
    
    public DateTime? readDate(string name)
    {
        seekToPositionAndCheckDataType(name,VisDataType.DATE_TIME);
        // The payload is a length-prefixed string parsed by Convert.ToDateTime with the current
        // culture. Text that does not parse throws FormatException.
        return Convert.ToDateTime(br.ReadString());
    }
    
    public string readString(string name)
    {
        seekToPositionAndCheckDataType(name,VisDataType.STRING);
        return br.ReadString();
    }

    public Matrix4x4 readMatrix4x4(string name)
    {
        seekToPositionAndCheckDataType(name,VisDataType.MATRIX_4X4);
        // Sixteen floats in row-major order, m00 through m33, 64 bytes in all, matching the
        // writer.
        Matrix4x4 output = new Matrix4x4();
        output.m00 = br.ReadSingle();
        output.m01 = br.ReadSingle();
        output.m02 = br.ReadSingle();
        output.m03 = br.ReadSingle();

        output.m10 = br.ReadSingle();
        output.m11 = br.ReadSingle();
        output.m12 = br.ReadSingle();
        output.m13 = br.ReadSingle();

        output.m20 = br.ReadSingle();
        output.m21 = br.ReadSingle();
        output.m22 = br.ReadSingle();
        output.m23 = br.ReadSingle();

        output.m30 = br.ReadSingle();
        output.m31 = br.ReadSingle();
        output.m32 = br.ReadSingle();
        output.m33 = br.ReadSingle();

        return output;
    }

    public List<Vector2> readListVector2(string name)
    {
        seekToPositionAndCheckDataType(name, VisDataType.LIST_VECTOR2);
        // The list readers share one layout: an int32 count, then that many elements. The count is
        // used as read, so a negative count yields an empty list.
        int size = br.ReadInt32();
        List<Vector2> output = new List<Vector2>();
        for (int i = 0; i < size; i++) output.Add(br.ReadVector2());
        return output;
    }

    public List<Vector2f> readListVector2f(string name)
    {
        seekToPositionAndCheckDataType(name, VisDataType.LIST_VECTOR2F);
        int size = br.ReadInt32();
        List<Vector2f> output = new List<Vector2f>();
        for (int i = 0; i < size; i++) output.Add(br.ReadVector2f());
        return output;
    }

    public List<Vector2d> readListVector2d(string name)
    {
        seekToPositionAndCheckDataType(name, VisDataType.LIST_VECTOR2D);
        int size = br.ReadInt32();
        List<Vector2d> output = new List<Vector2d>();
        for (int i = 0; i < size; i++) output.Add(br.ReadVector2d());
        return output;
    }

    public List<Vector3> readListVector3(string name)
    {
        seekToPositionAndCheckDataType(name, VisDataType.LIST_VECTOR3);
        int size = br.ReadInt32();
        List<Vector3> output = new List<Vector3>();
        for (int i = 0; i < size; i++) output.Add(br.ReadVector3());
        return output;
    }

    public List<Vector3f> readListVector3f(string name)
    {
        seekToPositionAndCheckDataType(name, VisDataType.LIST_VECTOR3F);
        int size = br.ReadInt32();
        List<Vector3f> output = new List<Vector3f>();
        for (int i = 0; i < size; i++) output.Add(br.ReadVector3f());
        return output;
    }

    public List<Vector3d> readListVector3d(string name)
    {
        seekToPositionAndCheckDataType(name, VisDataType.LIST_VECTOR3D);
        int size = br.ReadInt32();
        List<Vector3d> output = new List<Vector3d>();
        for (int i = 0; i < size; i++) output.Add(br.ReadVector3d());
        return output;
    }

    public List<Vector4> readListVector4(string name)
    {
        seekToPositionAndCheckDataType(name, VisDataType.LIST_VECTOR4);
        int size = br.ReadInt32();
        List<Vector4> output = new List<Vector4>();
        for (int i = 0; i < size; i++) output.Add(br.ReadVector4());
        return output;
    }

    public List<Vector4f> readListVector4f(string name)
    {
        seekToPositionAndCheckDataType(name, VisDataType.LIST_VECTOR4F);
        int size = br.ReadInt32();
        List<Vector4f> output = new List<Vector4f>();
        for (int i = 0; i < size; i++) output.Add(br.ReadVector4f());
        return output;
    }

    public List<Vector4d> readListVector4d(string name)
    {
        seekToPositionAndCheckDataType(name, VisDataType.LIST_VECTOR4D);
        int size = br.ReadInt32();
        List<Vector4d> output = new List<Vector4d>();
        for (int i = 0; i < size; i++) output.Add(br.ReadVector4d());
        return output;
    }

    /// <summary>
    /// Each element is read with ReadBoolean, one byte per value.
    /// </summary>
    public List<bool> readListBool(string name)
    {
        seekToPositionAndCheckDataType(name, VisDataType.LIST_BOOL);
        int size = br.ReadInt32();
        List<bool> output = new List<bool>();
        for (int i = 0; i < size; i++) output.Add(br.ReadBoolean());
        return output;
    }

    /// <summary>
    /// Each element is read with the ReadQuaternion extension, the same call readQuaternion uses
    /// for a single value.
    /// </summary>
    public List<Quaternion> readListQuaternion(string name)
    {
        seekToPositionAndCheckDataType(name, VisDataType.LIST_QUATERNION);
        int size = br.ReadInt32();
        List<Quaternion> output = new List<Quaternion>();
        for (int i = 0; i < size; i++) output.Add(br.ReadQuaternion());
        return output;
    }
}
