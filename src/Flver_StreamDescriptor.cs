using System.IO;
using UnityEngine;

/// <summary>
/// One attribute stream inside a vertex layout, given by its byte offset, data type and semantic.
/// </summary>
public class Flver_StreamDescriptor
{
  // Unknown descriptor value, probably Flver version?  [Int field, 4 bytes]
  private int _unknown1;

  private int _index;

  /// Start offset (in bytes) of this stream descriptor (relative to vertex info data offset) [Unsigned int property, 4 bytes]
  public uint Offset;

  /// The type of data for this stream [Unsigned int field, 4 bytes]
  public uint DataType;

  /// The semantic of this stream [Unsigned int field, 4 bytes]
  public uint Semantic;

  public Flver_StreamDescriptor()
  {
  }

  internal Flver_StreamDescriptor(int unknown1, int index)
  {
    _unknown1 = unknown1;
    _index = index;
  }

  /// <summary>
  /// Gives the byte size of a data type; an unknown type logs an error and counts as 0, which makes
  /// the summed vertex size too small.
  /// </summary>
  internal int GetSize()
  {
    // Returns the size of this mesh vertex stream
    switch (DataType)
    {
      case 0x2: // 12byte
        return 0xC; // 12
      case 0x11: // 4byte Byte4
        return 0x4; // 4
      case 0x13: // 4byte ShortNormalized2
        return 0x4; // 4
      case 0x15: // 4byte
        return 0x4; // 4
      case 0x16: // 8byte 
        return 0x8; // 8
      case 0x1A: // 8byte
        return 0x8; // 8
      default:
        Debug.LogError($"Unwritten StreamDescriptor.DataType: {DataType}");
        return 0;
    }
  }

  internal void Deserialize(BinaryReader reader)
  {
    _unknown1 = reader.ReadInt32();
    Offset = reader.ReadUInt32();
    DataType = reader.ReadUInt32();
    Semantic = reader.ReadUInt32();
    // The five 4-byte fields are read in the order Serialize writes them, 20 bytes per record.
    _index = reader.ReadInt32();
  }

  internal void Serialize(BinaryWriter writer)
  {
    // Write exactly what we read in, regardless we ever use it or not
    writer.Write(_unknown1);
    writer.Write(Offset);
    writer.Write(DataType);
    writer.Write(Semantic);
    writer.Write(_index);
  }
}
