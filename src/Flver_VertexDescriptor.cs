using System;
using System.IO;
using UnityEngine;

/// <summary>
/// A vertex layout: a run of stream descriptors starting at FirstStreamDescriptorIndex in the
/// model's shared list.
/// </summary>
public class Flver_VertexDescriptor
{
  private const int SDT_Position = 0x0;
  private const int SDT_BoneWeight = 0x1;
  private const int SDT_BoneIndex = 0x2;
  private const int SDT_Normal = 0x3;
  private const int SDT_UVCoords = 0x5;
  private const int SDT_BiTangent = 0x6;
  private const int SDT_Color = 0xa;

  /// <summary>
  /// These UV data types are the ones read as the first and second UV set.
  /// </summary>
  private const int FUT_Single = 0x15;
  private const int FUT_Double = 0x16;

  private int _unknown1;
  private int _unknown2;

  /// The first stream descriptor (zero-based) [Unsigned int property, 4 bytes]
  public uint FirstStreamDescriptorIndex;

  /// The number of stream descriptors in this set [Unsigned int property, 4 bytes]
  public uint StreamDescriptorCount;

  /// Offset (in bytes, from the beginning of the Mesh data section) of this VertexDescriptor [Unsigned int property, 4 bytes]
  public uint Offset { get; private set; }

  public Flver_VertexDescriptor()
  {
  }

  internal Flver_VertexDescriptor(int unknown1, int unknown2)
  {
    _unknown1 = unknown1;
    _unknown2 = unknown2;
  }

  /// <summary>
  /// The stride is the sum of the stream sizes; it assumes the streams pack tightly with no gaps.
  /// </summary>
  internal int GetVertexSize(Flver flver)
  {
    int size = 0x0;
    for (uint i = FirstStreamDescriptorIndex; i < (FirstStreamDescriptorIndex + StreamDescriptorCount); i++)
    {
      size += flver.StreamDescriptors[i].GetSize();
    }

    return size;
  }

  /// <summary>
  /// Flags, so Both equals Single combined with Double.
  /// </summary>
  [Flags]
  internal enum DescriptorType
  {
    None = 0x0,
    Single = 0x1,
    Double = 0x2,
    Both = 0x3
  }

  /// <summary>
  /// Gives flags showing which UV data types are present.
  /// </summary>
  internal DescriptorType GetUVDescriptorTypes(Flver flver)
  {
    uint first = FirstStreamDescriptorIndex;
    uint last = (FirstStreamDescriptorIndex + StreamDescriptorCount);

    var retVal = DescriptorType.None;

    for (uint i = first; i < last; i++)
    {
      var sd = flver.StreamDescriptors[i];
      if (sd.Semantic == SDT_UVCoords && sd.DataType == FUT_Single)
      {
        // Single floats
        retVal |= DescriptorType.Single;
        break;
      }
    }

    for (uint i = first; i < last; i++)
    {
      var sd = flver.StreamDescriptors[i];
      if (sd.Semantic == SDT_UVCoords && sd.DataType == FUT_Double)
      {
        // Double floats
        retVal |= DescriptorType.Double;
        break;
      }
    }

    return retVal;
  }

  /// <summary>
  /// Each offset getter returns the first matching stream's offset, or -1 if the layout has no such
  /// stream.
  /// </summary>
  public int GetPositionOffset(Flver flver)
  {
    int offset = -1;
    for (uint i = FirstStreamDescriptorIndex; i < FirstStreamDescriptorIndex + StreamDescriptorCount; i++)
    {
      Flver_StreamDescriptor streamDesc = flver.StreamDescriptors[i];
      if (streamDesc.Semantic == SDT_Position)
      {
        offset = (int)streamDesc.Offset;
        break;
      }
    }
    return offset;
  }

  public int GetBoneIndexOffset(Flver flver)
  {
    int offset = -1;
    for (uint i = FirstStreamDescriptorIndex; i < FirstStreamDescriptorIndex + StreamDescriptorCount; i++)
    {
      Flver_StreamDescriptor streamDesc = flver.StreamDescriptors[i];
      if (streamDesc.Semantic == SDT_BoneIndex)
      {
        offset = (int)streamDesc.Offset;
        break;
      }
    }
    return offset;
  }

  public int GetBoneWeightOffset(Flver flver)
  {
    int offset = -1;
    for (uint i = FirstStreamDescriptorIndex; i < FirstStreamDescriptorIndex + StreamDescriptorCount; i++)
    {
      Flver_StreamDescriptor streamDesc = flver.StreamDescriptors[i];
      if (streamDesc.Semantic == SDT_BoneWeight)
      {
        offset = (int)streamDesc.Offset;
        break;
      }
    }
    return offset;
  }

  public int GetNormalOffset(Flver flver)
  {
    int offset = -1;
    for (uint i = FirstStreamDescriptorIndex; i < FirstStreamDescriptorIndex + StreamDescriptorCount; i++)
    {
      Flver_StreamDescriptor streamDesc = flver.StreamDescriptors[i];
      if (streamDesc.Semantic == SDT_Normal)
      {
        offset = (int)streamDesc.Offset;
        break;
      }
    }
    return offset;
  }

  public int GetUv1Offset(Flver flver)
  {
    int offset = -1;
    for (uint i = FirstStreamDescriptorIndex; i < FirstStreamDescriptorIndex + StreamDescriptorCount; i++)
    {
      // If this is a UV offset, check if it has a datatype that denotes Single, and if so return it
      Flver_StreamDescriptor streamDesc = flver.StreamDescriptors[i];
      if (streamDesc.Semantic == SDT_UVCoords && streamDesc.DataType == FUT_Single)
      {
        offset = (int)streamDesc.Offset;
        break;
      }
    }
    return offset;
  }

  public int GetUv2Offset(Flver flver)
  {
    int offset = -1;
    for (uint i = FirstStreamDescriptorIndex; i < FirstStreamDescriptorIndex + StreamDescriptorCount; i++)
    {
      // If this is a UV offset, check if it has a datatype that denotes Double, and if so return it
      Flver_StreamDescriptor streamDesc = flver.StreamDescriptors[i];
      if (streamDesc.Semantic == SDT_UVCoords && streamDesc.DataType == FUT_Double)
      {
        offset = (int)streamDesc.Offset;
        break;
      }
    }
    return offset;
  }

  public int GetBiTangentOffset(Flver flver)
  {
    int offset = -1;
    for (uint i = FirstStreamDescriptorIndex; i < FirstStreamDescriptorIndex + StreamDescriptorCount; i++)
    {
      Flver_StreamDescriptor streamDesc = flver.StreamDescriptors[i];
      if (streamDesc.Semantic == SDT_BiTangent)
      {
        offset = (int)streamDesc.Offset;
        break;
      }
    }
    return offset;
  }

  public int GetColorOffset(Flver flver)
  {
    int offset = -1;
    for (uint i = FirstStreamDescriptorIndex; i < FirstStreamDescriptorIndex + StreamDescriptorCount; i++)
    {
      Flver_StreamDescriptor streamDesc = flver.StreamDescriptors[i];
      if (streamDesc.Semantic == SDT_Color)
      {
        offset = (int)streamDesc.Offset;
        break;
      }
    }
    return offset;
  }

  /// <summary>
  /// The first index is passed in by the caller; only the count is stored in the record.
  /// </summary>
  internal void Deserialize(BinaryReader reader, long rootPos, uint firstStreamDescriptorIndex)
  {
    FirstStreamDescriptorIndex = firstStreamDescriptorIndex;

    // Read the rest out
    StreamDescriptorCount = reader.ReadUInt32();
    _unknown1 = reader.ReadInt32();
    _unknown2 = reader.ReadInt32();

    // Offset (from start of the mesh data section, at 0x1A8) of the beginning of this VertexDescriptor [Unsigned int property, 4 bytes]
    Offset = reader.ReadUInt32();
  }

  internal void Serialize(BinaryWriter writer)
  {
    // Write these first
    writer.Write(StreamDescriptorCount);
    writer.Write(_unknown1);
    writer.Write(_unknown2);

    // Write a phony value that we'll overwrite later
    writer.Write((int)0);
  }
}
