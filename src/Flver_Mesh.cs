using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// One mesh: its header fields plus the vertex data that WriteIndicesAndVertices packs into the
/// layout named by its first vertex info.
/// </summary>
public class Flver_Mesh
{
  /// <summary>
  /// Texture coordinates are stored as 16-bit integers scaled by 1024, so 0.5 becomes 512.
  /// </summary>
  private const float UvDiv = 1024f;
  /// <summary>
  /// Bone weights are stored as signed 16-bit values scaled by 32767, so a weight of 1.0 becomes
  /// 32767.
  /// </summary>
  private const float BoneWeightDiv = 32767f;

  private int _unknown2;

  public bool IsDynamic;
  public Vector3[] VertexPositions;
  public Vector2[] VertexUV1s;
  public Vector2[] VertexUV2s;
  public Vector3[] VertexNormals;
  public Vector4[] VertexTangents;
  public Color32[] VertexColors;
  public BoneWeight[] VertexBoneWeights;
  public uint DefaultBoneIndex;
  public uint FirstUsedBoneIndex;
  public uint UsedBoneIndexCount;
  public uint FirstFacesetIndex;
  public uint FacesetIndexCount;
  public uint FirstVertexInfoIndex;
  public uint VertexInfoIndexCount;
  public uint MaterialIndex;

  private byte[] _unknown1 = new byte[0x8];

  public Flver_Mesh()
  {
  }

  /// <summary>
  /// The first-index arguments come from the caller's running totals, not from the file; the
  /// returned offsets and counts are kept for reading the index lists afterwards.
  /// </summary>
  internal Flver.MeshLteData Deserialize(BinaryReader reader, long rootPos, uint firstUsedBoneIndex, uint firstFacesetIndex,
    uint firstVertexInfoIndex)
  {
    var meshLte = new Flver.MeshLteData();

    // Whether this mesh contains animation? (0 or 1) [Unsigned int field, 4 bytes]
    IsDynamic = (reader.ReadInt32() == 1);

    // Material index (zero-based) [Unsigned int field, 4 bytes]
    MaterialIndex = reader.ReadUInt32();

    _unknown1 = reader.ReadBytes(0x8);

    // Default bone index (zero-based) [Unsigned int field, 4 bytes]
    DefaultBoneIndex = reader.ReadUInt32();

    // First used bone index (zero-based) [Unsigned int field, 4 bytes]
    FirstUsedBoneIndex = firstUsedBoneIndex;

    // Number of used bone indices [Unsigned int field, 4 bytes]
    UsedBoneIndexCount = reader.ReadUInt32();
    // We need this later, store it
    meshLte.UsedBoneIndexCount = UsedBoneIndexCount;

    // Kept only so Serialize can write it back unchanged.
    _unknown2 = reader.ReadInt32();

    // Offset of first used bone index
    meshLte.UsedBoneIndicesOffset = reader.ReadUInt32();

    // First face set index (zero-based) [Unsigned int field, 4 bytes]
    FirstFacesetIndex = firstFacesetIndex;

    // Number of Faces in face set [Unsigned int field, 4 bytes]
    FacesetIndexCount = reader.ReadUInt32();
    // We need this later, store it
    meshLte.FacesetIndexCount = FacesetIndexCount;

    // Offset of first face set index
    meshLte.FacesetIndicesOffset = reader.ReadUInt32();

    // First vertex info index (zero-based) [Unsigned int field, 4 bytes]
    FirstVertexInfoIndex = firstVertexInfoIndex;

    // Number of Vertex info sets [Unsigned int field, 4 bytes]
    VertexInfoIndexCount = reader.ReadUInt32();
    // We need this later, store it
    meshLte.VertexInfoIndexCount = VertexInfoIndexCount;

    // Offset of beginning of vertex info
    meshLte.VertexInfoIndicesOffset = reader.ReadUInt32();

    return meshLte;
  }

  internal void Serialize(BinaryWriter writer, Flver flver)
  {
    // Write this first
    writer.Write(IsDynamic ? 1 : 0);

    // Material index (zero-based) [Unsigned int field, 4 bytes]
    writer.Write(MaterialIndex);

    // 8 unknown bytes, has to be preserved in order for models to show up properly
    writer.Write(_unknown1);

    //DefaultBoneIndex
    writer.Write(DefaultBoneIndex);

    writer.Write(UsedBoneIndexCount);

    writer.Write(_unknown2);

    // UsedBoneIndicesOffset (calculated later)
    writer.Write((int)0);

    writer.Write(FacesetIndexCount);

    // FacesetIndicesOffset (calculated later)
    writer.Write((int)0);

    writer.Write(VertexInfoIndexCount);

    // VertexInfoIndicesOffset (calculated later)
    writer.Write((int)0);
  }

  /// <summary>
  /// Writes this mesh's face indices, patching each buffer offset into its faceset header written
  /// earlier at fsLateData, and then this mesh's vertex buffer, patching the buffer offset and
  /// size into the vertex info header written earlier at viLateData[meshIndex].
  /// </summary>
  internal void WriteIndicesAndVertices(BinaryWriter writer, int meshIndex, List<long> viLateData, List<long> fsLateData, long startDataOffset,
    Flver flver)
  {
    // Cycle through every Faceset in this Mesh
    for (uint fi = FirstFacesetIndex; fi < FirstFacesetIndex + FacesetIndexCount; fi++)
    {
      var curFaceset = flver.Facesets[flver.FacesetIndices[fi]];
      var indicesBytes = new byte[curFaceset.Indices.Length * 2];

      for (int ii = 0; ii < curFaceset.Indices.Length; ii++)
      {
        // Each index is written as 16 bits, low byte first; anything above 65535 loses its high
        // bits.
        indicesBytes[ii * 2] = (byte)(curFaceset.Indices[ii] & 0xFF);
        indicesBytes[ii * 2 + 1] = (byte)((curFaceset.Indices[ii] >> 8) & 0xFF);
      }

      // Offset 12 in the faceset record is the index buffer offset, stored relative to
      // startDataOffset.
      long indicesPosition = writer.BaseStream.Position;
      writer.BaseStream.Position = fsLateData[(int)flver.FacesetIndices[fi]] + 12;
      writer.Write((int)(indicesPosition - startDataOffset));
      writer.BaseStream.Position = indicesPosition;

      // Write the indices byte array
      writer.Write(indicesBytes);

      // Pad out this array
      writer.PadTo(0x10);
    }

    // Go back and fix the VertexBufferOffset value for this mesh
    long returnPosition = writer.BaseStream.Position;
    // Offset 28 in the vertex info record is the buffer offset, stored relative to
    // startDataOffset.
    writer.BaseStream.Position = viLateData[meshIndex] + 28;
    writer.Write((int)(returnPosition - startDataOffset));
    writer.BaseStream.Position = returnPosition;

    // Write the vertices
    // Figure out the stride of the Vertices from their VertexInfo
    var viIndex = FirstVertexInfoIndex;
    // Only the first vertex info of the mesh decides the layout, so every vertex is packed with
    // that one stride.
    Flver_VertexInfo vi = flver.VertexInfos[viIndex];
    Flver_VertexDescriptor vd = flver.VertexDescriptors[vi.VertexDescriptorIndex];

    // Get the total bytesize of the vertex data
    int vertCount = VertexPositions.Length;
    int vertSize = vd.GetVertexSize(flver);
    // The buffer is vertex count times stride; every stream writes at i * vertSize + its own
    // offset.
    var vertexBytes = new byte[vertCount * vertSize];

    // NOTE: Assuming vertexBytes.Length = vertCount * vertSize
    for (int i = 0; i < vertCount; i++)
    {
      // Get which UVCoord types are present
      var uvTypes = vd.GetUVDescriptorTypes(flver);

      // Get the offsets for both UVCoord descriptors up front (will still be -1 if it doesn't use one)
      int uv1Offset = vd.GetUv1Offset(flver);
      int uv2Offset = vd.GetUv2Offset(flver);

      // Cycle through every StreamDescriptor in each VertexDescriptor
      for (uint sdi = vd.FirstStreamDescriptorIndex; sdi < vd.FirstStreamDescriptorIndex + vd.StreamDescriptorCount; sdi++)
      {
        Flver_StreamDescriptor sd = flver.StreamDescriptors[sdi];

        // Offset of this current part of this vertex from the beginning of it
        long writeOffset = (i * vertSize) + sd.Offset;

        switch (sd.Semantic)
        {
          case 0:
            // Write Vertex Positions
            Vector3 vPos = VertexPositions[i];
            byte[] dataPX = BitConverter.GetBytes(vPos.x);
            byte[] dataPY = BitConverter.GetBytes(vPos.y);
            byte[] dataPZ = BitConverter.GetBytes(vPos.z);
            vertexBytes[writeOffset] = dataPX[0x0];
            vertexBytes[writeOffset + 1] = dataPX[0x1];
            vertexBytes[writeOffset + 2] = dataPX[0x2];
            vertexBytes[writeOffset + 3] = dataPX[0x3];
            vertexBytes[writeOffset + 4] = dataPY[0x0];
            vertexBytes[writeOffset + 5] = dataPY[0x1];
            vertexBytes[writeOffset + 6] = dataPY[0x2];
            vertexBytes[writeOffset + 7] = dataPY[0x3];
            vertexBytes[writeOffset + 8] = dataPZ[0x0];
            vertexBytes[writeOffset + 9] = dataPZ[0x1];
            vertexBytes[writeOffset + 0xA] = dataPZ[0x2];
            vertexBytes[writeOffset + 0xB] = dataPZ[0x3];
            break;
          case 1:
            // Write bone weights, as s16fixed16 (which are actually stored backwards when compared to D3D9's s16fixed16)
            // Multiply all bone weights by 32767 with banker's rounding
            byte[] bw0 = BitConverter.GetBytes((short)Math.Round(VertexBoneWeights[i].weight0 * BoneWeightDiv));
            byte[] bw1 = BitConverter.GetBytes((short)Math.Round(VertexBoneWeights[i].weight1 * BoneWeightDiv));
            byte[] bw2 = BitConverter.GetBytes((short)Math.Round(VertexBoneWeights[i].weight2 * BoneWeightDiv));
            byte[] bw3 = BitConverter.GetBytes((short)Math.Round(VertexBoneWeights[i].weight3 * BoneWeightDiv));
            vertexBytes[writeOffset] = bw0[0];
            vertexBytes[writeOffset + 1] = bw0[1];
            vertexBytes[writeOffset + 2] = bw1[0];
            vertexBytes[writeOffset + 3] = bw1[1];
            vertexBytes[writeOffset + 4] = bw2[0];
            vertexBytes[writeOffset + 5] = bw2[1];
            vertexBytes[writeOffset + 6] = bw3[0];
            vertexBytes[writeOffset + 7] = bw3[1];
            break;
          case 2:
            // Write bone indices (they are indices into the UsedBones list)
            vertexBytes[writeOffset] = (byte)(Array.IndexOf(flver.UsedBoneIndices, (int)VertexBoneWeights[i].boneIndex0, (int)FirstUsedBoneIndex, (int)UsedBoneIndexCount) - FirstUsedBoneIndex);
            vertexBytes[writeOffset + 1] = (byte)(Array.IndexOf(flver.UsedBoneIndices, (int)VertexBoneWeights[i].boneIndex1, (int)FirstUsedBoneIndex, (int)UsedBoneIndexCount) - FirstUsedBoneIndex);
            vertexBytes[writeOffset + 2] = (byte)(Array.IndexOf(flver.UsedBoneIndices, (int)VertexBoneWeights[i].boneIndex2, (int)FirstUsedBoneIndex, (int)UsedBoneIndexCount) - FirstUsedBoneIndex);
            vertexBytes[writeOffset + 3] = (byte)(Array.IndexOf(flver.UsedBoneIndices, (int)VertexBoneWeights[i].boneIndex3, (int)FirstUsedBoneIndex, (int)UsedBoneIndexCount) - FirstUsedBoneIndex);
            break;
          case 3:
            var normal = VertexNormals[i];
            // Maps -1..1 to 0..254, so 0 becomes 127 and 1 becomes 254.
            var vertNormalDataX = (byte)Math.Round(normal.x * 127 + 127);
            var vertNormalDataY = (byte)Math.Round(normal.y * 127 + 127);
            var vertNormalDataZ = (byte)Math.Round(normal.z * 127 + 127);
            vertexBytes[writeOffset] = vertNormalDataX;
            vertexBytes[writeOffset + 1] = vertNormalDataY;
            vertexBytes[writeOffset + 2] = vertNormalDataZ;
            vertexBytes[writeOffset + 3] = 127;
            break;
          case 5:
            // Every UV stream in the layout reaches this case, so the same UV bytes may be written
            // once for each such stream.
            switch (uvTypes)
            {
              case Flver_VertexDescriptor.DescriptorType.Single:
                writeOffset = (i * vertSize) + uv1Offset;
                {
                  Vector2 uv = VertexUV1s[i];
                  var dataUX = BitConverter.GetBytes((Int16)Math.Round(uv.x * UvDiv));
                  // V is flipped as (1 - v) * 1024 before storing.
                  var dataUY = BitConverter.GetBytes((Int16)Math.Round((1 - uv.y) * UvDiv));
                  vertexBytes[writeOffset] = dataUX[0];
                  vertexBytes[writeOffset + 1] = dataUX[1];
                  vertexBytes[writeOffset + 2] = dataUY[0];
                  vertexBytes[writeOffset + 3] = dataUY[1];
                }
                break;
              case Flver_VertexDescriptor.DescriptorType.Double:
                {
                  writeOffset = (i * vertSize) + uv2Offset;
                  Vector2 uv = VertexUV1s[i];
                  var dataUX = BitConverter.GetBytes((Int16)Math.Round(uv.x * UvDiv));
                  var dataUY = BitConverter.GetBytes((Int16)Math.Round((1 - uv.y) * UvDiv));
                  vertexBytes[writeOffset] = dataUX[0];
                  vertexBytes[writeOffset + 1] = dataUX[1];
                  vertexBytes[writeOffset + 2] = dataUY[0];
                  vertexBytes[writeOffset + 3] = dataUY[1];
                  uv = VertexUV2s[i];
                  dataUX = BitConverter.GetBytes((Int16)Math.Round(uv.x * UvDiv));
                  dataUY = BitConverter.GetBytes((Int16)Math.Round((1 - uv.y) * UvDiv));
                  vertexBytes[writeOffset + 4] = dataUX[0];
                  vertexBytes[writeOffset + 5] = dataUX[1];
                  vertexBytes[writeOffset + 6] = dataUY[0];
                  vertexBytes[writeOffset + 7] = dataUY[1];
                }
                break;
              case Flver_VertexDescriptor.DescriptorType.Both:
                {
                  writeOffset = (i * vertSize) + uv2Offset;
                  Vector2 uv = VertexUV1s[i];
                  var dataUX = BitConverter.GetBytes((Int16)Math.Round(uv.x * UvDiv));
                  var dataUY = BitConverter.GetBytes((Int16)Math.Round((1 - uv.y) * UvDiv));
                  vertexBytes[writeOffset] = dataUX[0];
                  vertexBytes[writeOffset + 1] = dataUX[1];
                  vertexBytes[writeOffset + 2] = dataUY[0];
                  vertexBytes[writeOffset + 3] = dataUY[1];
                  // With both layouts present the UV1s go to the Double stream's offset and the
                  // UV2s to the Single stream's offset.
                  writeOffset = (i * vertSize) + uv1Offset;
                  uv = VertexUV2s[i];
                  dataUX = BitConverter.GetBytes((Int16)Math.Round(uv.x * UvDiv));
                  dataUY = BitConverter.GetBytes((Int16)Math.Round((1 - uv.y) * UvDiv));
                  vertexBytes[writeOffset] = dataUX[0];
                  vertexBytes[writeOffset + 1] = dataUX[1];
                  vertexBytes[writeOffset + 2] = dataUY[0];
                  vertexBytes[writeOffset + 3] = dataUY[1];
                }
                break;
            }
            break;
          case 6:
            // Write BiTangents
            {
              var tangent = VertexTangents[i];
              var tangentNormal = VertexNormals[i];

              // Correctly reverse the biTangent to get the Binormal
              var biTangent = Vector3.Cross(tangentNormal, tangent) * tangent.w;

              var vertBiTangentDataX = (byte)Math.Round(biTangent.x * 127 + 127);
              var vertBiTangentDataY = (byte)Math.Round(biTangent.y * 127 + 127);
              var vertBiTangentDataZ = (byte)Math.Round(biTangent.z * 127 + 127);
              var vertBiTangentDataW = (byte)Math.Round(tangent.w * 127 + 127);
              vertexBytes[writeOffset] = vertBiTangentDataX;
              vertexBytes[writeOffset + 1] = vertBiTangentDataY;
              vertexBytes[writeOffset + 2] = vertBiTangentDataZ;
              vertexBytes[writeOffset + 3] = vertBiTangentDataW;
            }
            break;

          case 10:
            // Write Vertex Colors, RGBA
            Color32 vertCol = VertexColors[i];
            vertexBytes[writeOffset] = vertCol.r;
            vertexBytes[writeOffset + 1] = vertCol.g;
            vertexBytes[writeOffset + 2] = vertCol.b;
            vertexBytes[writeOffset + 3] = vertCol.a;
            break;
          default:
            // Semantics with no case here leave their bytes as zero in the buffer.
            Debug.LogError("Unwritten semantic! " + sd.Semantic);
            break;
        }
      }
    }

    // Write the whole vertex buffer out
    writer.Write(vertexBytes);

    // Fix up the VertexInfo data with this new length
    returnPosition = writer.BaseStream.Position;
    // Offset 24 in the vertex info record holds the buffer size; it is patched only after the
    // whole buffer is written.
    writer.BaseStream.Position = viLateData[meshIndex] + 24;
    writer.Write((int)vertexBytes.Length);
    writer.BaseStream.Position = returnPosition;
  }

  /// <summary>
  /// Reads this mesh's vertex buffer back, the inverse of WriteIndicesAndVertices: the layout is
  /// the one named by the mesh's first vertex info, and arrays the layout lacks are left empty.
  /// </summary>
  internal void ReadVertices(BinaryReader reader, long rootPos, Flver flver)
  {
    Flver_VertexInfo vi = flver.VertexInfos[flver.VertexInfoIndices[FirstVertexInfoIndex]];
    Flver_VertexDescriptor vd = flver.VertexDescriptors[vi.VertexDescriptorIndex];
    int vertCount = vi.VertexCount;
    int vertSize = vd.GetVertexSize(flver);
    var uvTypes = vd.GetUVDescriptorTypes(flver);
    int uv1Offset = vd.GetUv1Offset(flver);
    int uv2Offset = vd.GetUv2Offset(flver);
    int posOffset = vd.GetPositionOffset(flver);
    int weightOffset = vd.GetBoneWeightOffset(flver);
    int boneOffset = vd.GetBoneIndexOffset(flver);
    int normalOffset = vd.GetNormalOffset(flver);
    int tangentOffset = vd.GetBiTangentOffset(flver);
    int colorOffset = vd.GetColorOffset(flver);

    reader.BaseStream.Position = rootPos + vi.VertexBufferOffset;
    byte[] data = reader.ReadBytes(vertCount * vertSize);

    VertexPositions = new Vector3[posOffset < 0 ? 0 : vertCount];
    VertexBoneWeights = new BoneWeight[weightOffset < 0 && boneOffset < 0 ? 0 : vertCount];
    VertexNormals = new Vector3[normalOffset < 0 ? 0 : vertCount];
    VertexTangents = new Vector4[tangentOffset < 0 || normalOffset < 0 ? 0 : vertCount];
    VertexColors = new Color32[colorOffset < 0 ? 0 : vertCount];
    VertexUV1s = new Vector2[uvTypes == Flver_VertexDescriptor.DescriptorType.None ? 0 : vertCount];
    VertexUV2s = new Vector2[(uvTypes & Flver_VertexDescriptor.DescriptorType.Double) == 0 ? 0 : vertCount];

    for (int i = 0; i < vertCount; i++)
    {
      int v = i * vertSize;
      if (posOffset >= 0)
      {
        VertexPositions[i] = new Vector3(BitConverter.ToSingle(data, v + posOffset), BitConverter.ToSingle(data, v + posOffset + 4), BitConverter.ToSingle(data, v + posOffset + 8));
      }
      if (VertexBoneWeights.Length > 0)
      {
        var bw = new BoneWeight();
        if (weightOffset >= 0)
        {
          bw.weight0 = BitConverter.ToInt16(data, v + weightOffset) / BoneWeightDiv;
          bw.weight1 = BitConverter.ToInt16(data, v + weightOffset + 2) / BoneWeightDiv;
          bw.weight2 = BitConverter.ToInt16(data, v + weightOffset + 4) / BoneWeightDiv;
          bw.weight3 = BitConverter.ToInt16(data, v + weightOffset + 6) / BoneWeightDiv;
        }
        else
        {
          // Without a weight stream each vertex follows its first bone fully.
          bw.weight0 = 1f;
        }
        if (boneOffset >= 0)
        {
          // Stored indices point into this mesh's slice of the used-bone list.
          bw.boneIndex0 = flver.UsedBoneIndices[FirstUsedBoneIndex + data[v + boneOffset]];
          bw.boneIndex1 = flver.UsedBoneIndices[FirstUsedBoneIndex + data[v + boneOffset + 1]];
          bw.boneIndex2 = flver.UsedBoneIndices[FirstUsedBoneIndex + data[v + boneOffset + 2]];
          bw.boneIndex3 = flver.UsedBoneIndices[FirstUsedBoneIndex + data[v + boneOffset + 3]];
        }
        VertexBoneWeights[i] = bw;
      }
      if (normalOffset >= 0)
      {
        VertexNormals[i] = new Vector3((data[v + normalOffset] - 127) / 127f, (data[v + normalOffset + 1] - 127) / 127f, (data[v + normalOffset + 2] - 127) / 127f);
      }
      if (VertexTangents.Length > 0)
      {
        // The file holds the bitangent B = (N x T) * w, so T = (B x N) * w.
        var biTangent = new Vector3((data[v + tangentOffset] - 127) / 127f, (data[v + tangentOffset + 1] - 127) / 127f, (data[v + tangentOffset + 2] - 127) / 127f);
        float w = (data[v + tangentOffset + 3] - 127) / 127f;
        var tangent = Vector3.Cross(biTangent, VertexNormals[i]) * w;
        VertexTangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, w);
      }
      if (colorOffset >= 0)
      {
        VertexColors[i] = new Color32(data[v + colorOffset], data[v + colorOffset + 1], data[v + colorOffset + 2], data[v + colorOffset + 3]);
      }
      switch (uvTypes)
      {
        case Flver_VertexDescriptor.DescriptorType.Single:
          VertexUV1s[i] = ReadUv(data, v + uv1Offset);
          break;
        case Flver_VertexDescriptor.DescriptorType.Double:
          VertexUV1s[i] = ReadUv(data, v + uv2Offset);
          VertexUV2s[i] = ReadUv(data, v + uv2Offset + 4);
          break;
        case Flver_VertexDescriptor.DescriptorType.Both:
          VertexUV1s[i] = ReadUv(data, v + uv2Offset);
          VertexUV2s[i] = ReadUv(data, v + uv1Offset);
          break;
      }
    }
  }

  /// <summary>
  /// One UV pair stored as 16-bit values scaled by 1024, with V flipped as the writer stores it.
  /// </summary>
  private static Vector2 ReadUv(byte[] data, int offset)
  {
    return new Vector2(BitConverter.ToInt16(data, offset) / UvDiv, 1f - BitConverter.ToInt16(data, offset + 2) / UvDiv);
  }
}
