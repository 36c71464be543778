/*
 * Reads and writes a binary model container. Deserialize checks the signature and reads the header
 * counts, then creates the record arrays and reads the records in file order. It then follows each
 * mesh's offsets to flatten the index lookup tables, and last reads the index and vertex buffers.
 * Serialize writes the same sections back in the same order, padded to 16 bytes, writing zero
 * offsets first and filling them once the target's position is known. Records share the flattened
 * arrays and get this Flver passed in, so Serialize depends on the arrays that loading fills.
 */
using UnityEngine;
using FileIO.Extensions;
using System.Collections.Generic;
using System.Text;
using System.IO;

/// <summary>
/// Wrapper class for an internal Flver resource file type
/// </summary>
public class Flver
{
    /// <summary>
    /// Six bytes including the trailing zero; Deserialize compares the first bytes read against it,
    /// and Serialize writes it first.
    /// </summary>
    private static readonly byte[] Signature = new ASCIIEncoding().GetBytes("FLVER\0");

    /// <summary>
    /// Number of 64-byte hitbox records, which are kept only as raw bytes in _hitboxes.
    /// </summary>
    private int _hitboxCount;

    private Vector3 _bba; // Likely Bounding Box A
    private Vector3 _bbb; // Likely Bounding Box B

    private uint _unknown5; // Number of something (usedBoneIndices?, 'Index' in Bone?)
    private uint _unknown6; // Number of something (facesetIndices?)
    private uint _unknown7; // Number of something (vertexInfoIndices?)
    private uint _unknown8; // Number of something (texCoordSourceIndices?)

    //Bytes beyond header
    private byte[] _unknown4;

    /// <summary>
    /// Raw hitbox bytes, 64 per record, written back unchanged.
    /// </summary>
    private byte[] _hitboxes;

	public Flver_Material[] Materials;
    public Flver_VertexDescriptor[] VertexDescriptors;
    public Flver_MaterialParameter[] MaterialParameters;
    public Flver_StreamDescriptor[] StreamDescriptors;

    public Flver_Bone[] Bones { get; set; }
    public Flver_Mesh[] Meshes { get; set; }
    public Flver_Faceset[] Facesets { get; set; }
    public Flver_VertexInfo[] VertexInfos { get; set; }

    /// <summary>
    /// Flattened per-mesh lookup tables: each mesh owns a contiguous slice in mesh order, given by
    /// its First...Index field and its count.
    /// </summary>
    public int[] UsedBoneIndices;
    public uint[] FacesetIndices;
    public uint[] VertexInfoIndices;

	/// <summary>
	/// Constructs a new Flver instance from a filename
	/// </summary>
	/// <param name="filename"></param>
	/// <returns></returns>
	public static Flver FromFile(string filename)
    {
        Debug.Log($"Parsing {filename}");

        try
        {
            // Only a missing file is caught, logged and turned into a null result; other I/O or
            // parse exceptions reach the caller.
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                FileInfo fileInfo = new FileInfo(filename);
                return FromStream(stream, (int)fileInfo.Length);
            }
        }
        catch (FileNotFoundException)
        {
            Debug.LogError($"Flver: File not found: \"{filename}\"");
        }

        return null;
    }

	/// <summary>
	/// Constructs a new Flver instance from a stream
	/// </summary>
	/// <param name="stream"></param>
	/// <param name="size"></param>
	/// <returns></returns>
	public static Flver FromStream(Stream stream, int size)
    {
        using (var bufferStream = new NonClosingStreamWrapper(stream))
        using (var reader = new BinaryReader(bufferStream))
        {
            var flver = new Flver();
            flver.Deserialize(reader);

            return flver;
        }
    }

	/// <summary>
	/// Called by the static constructor to parse the binary file
	/// </summary>
	/// <param name="reader"></param>
	public void Deserialize(BinaryReader reader)
    {
        // Most record offsets are added to this start, so the model can begin partway into a
        // larger stream.
        long rootPos = reader.BaseStream.Position;

        var sig = reader.ReadBytes(Signature.Length);
        for (int i = 0; i < sig.Length; i++)
        {
            if (sig[i] != Signature[i])
                throw new IOException("Invalid Signature for Flver File");
        }

        reader.BaseStream.Seek(6, SeekOrigin.Current); // Bytes: 00 05 [4-5] 10 00
        uint dataOffset = reader.ReadUInt32();
        // Both bounds are checked against the whole stream length, not against the length
        // remaining after rootPos.
        if (dataOffset > reader.BaseStream.Length)
            throw new EndOfStreamException("Data offset out of bounds");
        uint dataSize = reader.ReadUInt32();
        if (dataOffset + dataSize > reader.BaseStream.Length)
            throw new EndOfStreamException("Data size out of bounds");
        // The header counts follow in this fixed order, and Serialize mirrors it field for field.
        _hitboxCount = reader.ReadInt32();
        uint materialCount = reader.ReadUInt32();
        uint boneCount = reader.ReadUInt32();
        uint meshCount = reader.ReadUInt32();
        // The file stores the mesh count before the vertex info count, the order Serialize writes
        // them in.
        uint vertexInfoCount = reader.ReadUInt32();

        _bba = reader.ReadVector3();
        _bbb = reader.ReadVector3();

        _unknown5 = reader.ReadUInt32();
        _unknown6 = reader.ReadUInt32();
        _unknown7 = reader.ReadUInt32();
        _unknown8 = reader.ReadUInt32();

        uint facesetCount = reader.ReadUInt32();
        uint vertexDescriptorCount = reader.ReadUInt32();
        uint materialParameterCount = reader.ReadUInt32();
        
        // Thirty-six header bytes that are not parsed; they are kept so Serialize can write them
        // back.
        _unknown4 = reader.ReadBytes(36);

        // Methods are called on the elements below, so each slot must already hold an instance to
        // deserialize into.
        Meshes = ArrayExtensions.GetFilledArray<Flver_Mesh>(meshCount);
        Facesets = ArrayExtensions.GetFilledArray<Flver_Faceset>(facesetCount);
        VertexInfos = ArrayExtensions.GetFilledArray<Flver_VertexInfo>(vertexInfoCount);
        Materials = ArrayExtensions.GetFilledArray<Flver_Material>(materialCount);
        Bones = ArrayExtensions.GetFilledArray<Flver_Bone>(boneCount);
        VertexDescriptors = ArrayExtensions.GetFilledArray<Flver_VertexDescriptor>(vertexDescriptorCount);
        MaterialParameters = ArrayExtensions.GetFilledArray<Flver_MaterialParameter>(materialParameterCount);

        // Hitboxes come right after the header, and the records follow one after another. The
        // loops below must keep this order: materials, bones, meshes, facesets, vertex infos,
        // vertex descriptors, material parameters, stream descriptors.
        _hitboxes = reader.ReadBytes(_hitboxCount * 64);

        //
        // Deserialization
        //

        //
        // Materials
        //

        for (int i = 0; i < materialCount; i++)
        {
            Flver_Material mat = Materials[i];
            mat.Deserialize(reader, rootPos);
		}

        //
        // Bones
        //

        for (var boneIndex = 0; boneIndex < boneCount; boneIndex++)
        {
            var bone = Bones[boneIndex];
            // Index is set before the bone reads itself and records its position in Bones.
            bone.Index = boneIndex;
            bone.Deserialize(reader, rootPos);
        }

        //
        // Meshes
        //

        MeshLteData[] meshLookUpTable = new MeshLteData[Meshes.Length]; // Need somewhere to store the offsets and counts now that we have moved the reading out of the constructor
        // Running totals passed to each mesh give the start of its slice in the flattened tables.
        // For example, meshes with 3 and 5 used bones start at 0 and 3, and the total reaches 8,
        // the size given to UsedBoneIndices.
        uint usedBoneIndexCount = 0;
        uint facesetIndexCount = 0;
        uint vertexInfoIndexCount = 0;

        for (int meshIndex = 0; meshIndex < meshCount; meshIndex++)
        {
            var mesh = Meshes[meshIndex];
            // The returned entry holds the mesh's counts and its rootPos-relative table offsets;
            // these are read later, after every record has been read.
            MeshLteData meshLookUpData = mesh.Deserialize(reader, rootPos, usedBoneIndexCount, facesetIndexCount, vertexInfoIndexCount);

            meshLookUpTable[meshIndex] = meshLookUpData;

            usedBoneIndexCount += mesh.UsedBoneIndexCount;
            facesetIndexCount += mesh.FacesetIndexCount;
            vertexInfoIndexCount += mesh.VertexInfoIndexCount;
        }

        //
        // Facesets
        //

        for (int i = 0; i < facesetCount; i++)
        {
            var faceset = Facesets[i];
            // Facesets receive dataOffset rather than rootPos, so their buffer offsets are
            // measured from the data section.
            faceset.Deserialize(reader, dataOffset);
        }

        //
        // VertexInfos
        //

        for (int i = 0; i < vertexInfoCount; i++)
        {
            var vertexInfo = VertexInfos[i];
            // Vertex infos also receive dataOffset, as the facesets do.
            vertexInfo.Deserialize(reader, dataOffset);
        }

        //
        // VertexDescriptors
        //

        uint streamDescriptorOffset = 0;

        // Each vertex descriptor is told where its streams start; for example, descriptors with 3
        // and 1 streams start at 0 and 3, which leaves 4 stream descriptors in total.
        for (int i = 0; i < vertexDescriptorCount; i++)
        {
            var vertDesc = VertexDescriptors[i];
            vertDesc.Deserialize(reader, rootPos, streamDescriptorOffset);
            streamDescriptorOffset += vertDesc.StreamDescriptorCount;
        }

        //
        // MaterialParameters
        //

        for (int i = 0; i < materialParameterCount; i++)
        {
            var matParam = MaterialParameters[i];
            matParam.Deserialize(reader, rootPos);
        }

        //
        // StreamDescriptors
        //

        StreamDescriptors = ArrayExtensions.GetFilledArray<Flver_StreamDescriptor>(streamDescriptorOffset);

        // The stream descriptors are read in one run after the material parameters, and the array
        // size is the total summed above.
        for (int i = 0; i < streamDescriptorOffset; i++)
        {
            var streamDesc = StreamDescriptors[i];
            streamDesc.Deserialize(reader);
        }

        //
        // Lookup tables
        //

        // Used Bone Indices

        UsedBoneIndices = new int[usedBoneIndexCount];

        // Each mesh's table is read at rootPos plus its offset, and the earlier position is
        // restored afterwards, so these passes leave the sequential cursor where it was. The
        // slices land back to back in mesh order.
        int usedBoneIndicesCounter = 0;
        for (int meshIndex = 0; meshIndex < meshLookUpTable.Length; meshIndex++)
        {
            MeshLteData meshLookUpTableEntry = meshLookUpTable[meshIndex];

            long oldPos = reader.BaseStream.Position;
            reader.BaseStream.Position = rootPos + meshLookUpTableEntry.UsedBoneIndicesOffset;

            for (int usedBoneIndex = 0; usedBoneIndex < meshLookUpTableEntry.UsedBoneIndexCount; usedBoneIndex++)
            {
                UsedBoneIndices[usedBoneIndicesCounter] = reader.ReadInt32();
                usedBoneIndicesCounter++;
            }

            reader.BaseStream.Position = oldPos;
        }

        // Faceset Indices

        FacesetIndices = new uint[facesetIndexCount];

        int facesetIndexCounter = 0;
        // Same pattern as the bone table, using each mesh's faceset table offset and count.
        for (int meshIndex = 0; meshIndex < meshLookUpTable.Length; meshIndex++)
        {
            MeshLteData meshLookUpTableEntry = meshLookUpTable[meshIndex];

            long oldPos = reader.BaseStream.Position;
            reader.BaseStream.Position = rootPos + meshLookUpTableEntry.FacesetIndicesOffset;

            for (int facesetIndex = 0; facesetIndex < meshLookUpTableEntry.FacesetIndexCount; facesetIndex++)
            {
                FacesetIndices[facesetIndexCounter] = reader.ReadUInt32();
                facesetIndexCounter++;
            }

            reader.BaseStream.Position = oldPos;
        }

        // Vertex Indices

        VertexInfoIndices = new uint[vertexInfoIndexCount];

        int vertexIndexCounter = 0;
        // Same pattern again, for the vertex info table.
        for (int meshIndex = 0; meshIndex < meshLookUpTable.Length; meshIndex++)
        {
            MeshLteData meshLookUpTableEntry = meshLookUpTable[meshIndex];

            long oldPos = reader.BaseStream.Position;
            reader.BaseStream.Position = rootPos + meshLookUpTableEntry.VertexInfoIndicesOffset;

            for (uint vertexIndex = 0; vertexIndex < meshLookUpTableEntry.VertexInfoIndexCount; vertexIndex++)
            {
                VertexInfoIndices[vertexIndexCounter] = reader.ReadUInt32();
                vertexIndexCounter++;
            }

            reader.BaseStream.Position = oldPos;
        }

        //
        // Vertex/Index buffer parsing
        //

        long savedPosition = reader.BaseStream.Position;

        // ReadIndices seeks to absolute positions, which is why the cursor saved just before is
        // restored at the end.
        for (var faceSetIndex = 0; faceSetIndex < Facesets.Length; faceSetIndex++)
        {
            var faceSet = Facesets[faceSetIndex];
            faceSet.ReadIndices(reader, rootPos);
        }

        for (var meshIndex = 0; meshIndex < Meshes.Length; meshIndex++)
        {
            var mesh = Meshes[meshIndex];
            // Vertices are read after every faceset has its indices; each mesh gets this Flver so
            // it can reach the arrays filled above.
            mesh.ReadVertices(reader, rootPos, this);
        }

        // Return the position to what it was so we don't keep the root point around anymore
        reader.BaseStream.Position = savedPosition;
    }

	internal void Serialize(string path)
	{
		// FileMode.Create replaces any file that already exists at path.
		using(FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
		{
			using(BinaryWriter writer = new BinaryWriter(stream))
			{
				// Write the header for the Flver file
				writer.Write(Signature);
				// Fixed header bytes that fill the six bytes Deserialize skips after the
				// signature.
				writer.Write((byte)0x4C);
				writer.Write((byte)0x00);
				writer.Write((short)0x000C);
				writer.Write((short)0x0002);
				// Saved so the data offset, and the data size 4 bytes later, can be filled in once
				// the vertex and index data have been written.
				long dataOffsetLocation = writer.BaseStream.Position;
				writer.Write(0);
				writer.Write(0);
				writer.Write(_hitboxCount);
				// Counts come from the current array lengths, so arrays changed after loading are
				// written with their new sizes.
				writer.Write(Materials.Length);
				writer.Write(Bones.Length);
				// The mesh count comes before the vertex info count, as Deserialize reads them.
				writer.Write(Meshes.Length);
				writer.Write(VertexInfos.Length);
				writer.Write(_bba.x);
				writer.Write(_bba.y);
				writer.Write(_bba.z);
				writer.Write(_bbb.x);
				writer.Write(_bbb.y);
				writer.Write(_bbb.z);
				writer.Write(_unknown5);
				writer.Write(_unknown6);
				writer.Write(_unknown7);
				writer.Write(_unknown8);
				writer.Write(Facesets.Length);
				writer.Write(VertexDescriptors.Length);
				writer.Write(MaterialParameters.Length);

				// The unparsed header bytes and the raw hitboxes are written back unchanged.
				writer.Write(_unknown4);

				writer.Write(_hitboxes);

				// Write the materials
				uint matParamOffset = 0;
				// Each record's start is saved so its string offset fields can be filled later;
				// matParamOffset renumbers FirstParameterIndex as a running total.
				List<long> materialLocations = new List<long>();
				for(int i = 0; i < Materials.Length; ++i)
				{
					materialLocations.Add(stream.Position);
					Materials[i].Serialize(writer, ref matParamOffset);
				}

				// Pad
				writer.PadTo(0x10);

				// Write the bones
				List<long> boneLocations = new List<long>();
				for(int i = 0; i < Bones.Length; ++i)
				{
					boneLocations.Add(stream.Position);
					Bones[i].Serialize(writer);
				}

				// Pad
				writer.PadTo(0x10);

				// Write the meshes
				List<long> meshLocations = new List<long>();
				// Mesh start positions are used later, when the used-bone, faceset and vertex info
				// table offsets are filled at 28, 36 and 44 bytes into each mesh record.
				for(int i = 0; i < Meshes.Length; ++i)
				{
					Flver_Mesh mesh = Meshes[i];
					meshLocations.Add(stream.Position);
					mesh.Serialize(writer, this);
				}

				// Pad
				writer.PadTo(0x10);

				// Write the facesets
				int facesetBufferOffset = 0;
				List<long> facesetLocations = new List<long>();
				for(int i = 0; i < Facesets.Length; ++i)
				{
					facesetLocations.Add(stream.Position);
					// Each faceset's index buffer offset is advanced by its index bytes, rounded
					// up to 16; its mesh's WriteIndicesAndVertices patches in where it writes them.
					Facesets[i].Serialize(writer, ref facesetBufferOffset);
				}

				// Write the VertexInfos
				List<long> vertInfoLocations = new List<long>();
				// These positions are handed to WriteIndicesAndVertices along with the faceset
				// positions.
				for(int i = 0; i < VertexInfos.Length; ++i)
				{
					vertInfoLocations.Add(stream.Position);
					VertexInfos[i].Serialize(writer, this);
				}

				// Pad
				writer.PadTo(0x10);

				// Write the vertex descriptors
				List<VertDescLteData> vertDescLookupTable = new List<VertDescLteData>();
				for(int i = 0; i < VertexDescriptors.Length; ++i)
				{
					Flver_VertexDescriptor vertDesc = VertexDescriptors[i];
					// The offset and stream count let the stream pass find this descriptor's field
					// 12 bytes in and take its slice of StreamDescriptors.
					var vertDescLookupData = new VertDescLteData { Offset = stream.Position, StreamCount = vertDesc.StreamDescriptorCount };
					vertDescLookupTable.Add(vertDescLookupData);
					vertDesc.Serialize(writer);
				}

				// Pad
				writer.PadTo(0x10);

				// Write the material parameters
				List<long> parameterLocations = new List<long>();
				for(int i = 0; i < MaterialParameters.Length; ++i)
				{
					parameterLocations.Add(stream.Position);
					MaterialParameters[i].Serialize(writer);
				}

				// Pad
				writer.PadTo(0x10);

				// Write streams
				int streamDescriptorOffset = 0;
				for(int i = 0; i < vertDescLookupTable.Count; ++i)
				{
					VertDescLteData lteEntry = vertDescLookupTable[i];
					// The descriptor's field is filled before its streams are written. For
					// example, descriptors with 3 and 1 streams get StreamDescriptors 0–2 and 3.
					writer.BackwriteOffset(lteEntry.Offset + 12);
					for(uint u = 0; u < lteEntry.StreamCount; ++u)
					{
						StreamDescriptors[streamDescriptorOffset + u].Serialize(writer);
					}
					streamDescriptorOffset += (int)lteEntry.StreamCount;
				}

				// Pad
				writer.PadTo(0x10);

				// Write lookup tables

				// Bone Indices
				for(int i = 0; i < Meshes.Length; ++i)
				{
					Flver_Mesh mesh = Meshes[i];
					writer.BackwriteOffset(meshLocations[i] + 28);
					// Each mesh writes its own slice, starting at its FirstUsedBoneIndex, so the
					// tables come out in the same mesh order they were read.
					for(uint u = mesh.FirstUsedBoneIndex; u < mesh.FirstUsedBoneIndex + mesh.UsedBoneIndexCount; u++)
					{
						writer.Write(UsedBoneIndices[u]);
					}
				}

				// Pad
				writer.PadTo(0x10);

				// Faceset Indices
				for(int i = 0; i < Meshes.Length; ++i)
				{
					Flver_Mesh mesh = Meshes[i];
					writer.BackwriteOffset(meshLocations[i] + 36);
					for(uint u = mesh.FirstFacesetIndex; u < mesh.FirstFacesetIndex + mesh.FacesetIndexCount; u++)
					{
						writer.Write(FacesetIndices[u]);
					}
				}

				// Pad
				writer.PadTo(0x10);

				// Vertex Indices
				for(int i = 0; i < Meshes.Length; ++i)
				{
					Flver_Mesh mesh = Meshes[i];
					writer.BackwriteOffset(meshLocations[i] + 44);
					for(uint u = mesh.FirstVertexInfoIndex; u < mesh.FirstVertexInfoIndex + mesh.VertexInfoIndexCount; u++)
					{
						writer.Write(VertexInfoIndices[u]);
					}
				}

				// Pad
				writer.PadTo(0x10);

				// Write wstrings

				for(int i = 0; i < materialLocations.Count; ++i)
				{
					writer.BackwriteOffset(materialLocations[i]);
					// Strings are written as UTF-16 followed by a two-byte zero; the name's offset
					// field is at the start of the material record and the MTD name's is 4 bytes
					// in.
					writer.Write(Encoding.Unicode.GetBytes(Materials[i].Name));
					writer.Write(new byte[2]);
					writer.BackwriteOffset(materialLocations[i] + 4);
					writer.Write(Encoding.Unicode.GetBytes(Materials[i].MtdName));
					writer.Write(new byte[2]);
				}

				for(int i = 0; i < parameterLocations.Count; ++i)
				{
					// For parameters the order is reversed: Value's offset field is at 0 and
					// Name's is at 4.
					writer.BackwriteOffset(parameterLocations[i]);
					writer.Write(Encoding.Unicode.GetBytes(MaterialParameters[i].Value));
					writer.Write(new byte[2]);
					writer.BackwriteOffset(parameterLocations[i] + 4);
					writer.Write(Encoding.Unicode.GetBytes(MaterialParameters[i].Name));
					writer.Write(new byte[2]);
				}

				for(int i = 0; i < boneLocations.Count; ++i)
				{
					// A bone's name offset field sits 12 bytes in, right after its translation.
					writer.BackwriteOffset(boneLocations[i] + 12);
					writer.Write(Encoding.Unicode.GetBytes(Bones[i].Name));
					writer.Write(new byte[2]);
				}

				// Pad
				writer.PadTo(0x10);

				// Sixteen zero bytes end the header area before the data section starts.
				writer.Write(new byte[0x10]);

				// Backwrite data offset and size
				writer.BackwriteOffset(dataOffsetLocation);

				// Write vertex and index data
				long beginningOfVertAndIndexData = stream.Position;
				// Each mesh writes its index and vertex buffers and receives the data start plus
				// the saved faceset and vertex info positions.
				for(int i = 0; i < Meshes.Length; ++i)
				{
					Meshes[i].WriteIndicesAndVertices(writer, i, vertInfoLocations, facesetLocations, beginningOfVertAndIndexData, this);
				}
				long endOfVertAndIndexData = stream.Position;
				// The byte length of the data section is written into the header's size field; the
				// cast keeps it in int range.
				int vertAndIndexDataLength = (int)(endOfVertAndIndexData - beginningOfVertAndIndexData);
				long tempPos = stream.Position;
				stream.Position = dataOffsetLocation + 4;
				writer.Write(vertAndIndexDataLength);
				stream.Position = tempPos;
			}
		}
	}

	/// <summary>
	/// Per-mesh counts and rootPos-relative table offsets gathered by Deserialize; they are needed
	/// only until the lookup tables have been read.
	/// </summary>
	internal class MeshLteData
	{
		internal uint UsedBoneIndexCount;
		internal uint UsedBoneIndicesOffset;
		internal uint FacesetIndexCount;
		internal uint FacesetIndicesOffset;
		internal uint VertexInfoIndexCount;
		internal uint VertexInfoIndicesOffset;
	}

	/// <summary>
	/// Serialize's note of where each vertex descriptor was written and how many stream descriptors
	/// belong to it.
	/// </summary>
	private class VertDescLteData
	{
		internal long Offset;
		internal uint StreamCount;
	}
}
