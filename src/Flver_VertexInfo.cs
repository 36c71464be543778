using System.IO;

/// <summary>
/// Header record of one vertex buffer, linking a vertex count to a layout and to where the buffer
/// lives.
/// </summary>
public class Flver_VertexInfo
{
  private int _unknown6;
  private int _unknown7;
  private int _unknown8;

  /// The index of the VertexDescriptor (zero-based) which describes this vertex set [Unsigned int field, 4 bytes]
  internal uint VertexDescriptorIndex;

  /// The number of vertices in this set [Signed int field, 4 bytes]
  internal int VertexCount;

  /// The size (in bytes) of this vertex buffer [Unsigned int field, 4 bytes]
  public uint VertexBufferSize;

  /// The offset (in bytes) of the first vertex in this buffer, relative to the beginning of Flver [Unsigned int field, 4 bytes]
  public uint VertexBufferOffset;

  public Flver_VertexInfo()
  {
  }

  internal void Deserialize(BinaryReader reader, uint dataOffset)
  {
    _unknown6 = reader.ReadInt32();
    VertexDescriptorIndex = reader.ReadUInt32();

    // This first size field is overwritten by the second one read below; Serialize writes the
    // vertex stride in its place.
    VertexBufferSize = reader.ReadUInt32();
    VertexCount = reader.ReadInt32();

    _unknown7 = reader.ReadInt32();
    _unknown8 = reader.ReadInt32();

    VertexBufferSize = reader.ReadUInt32();
    // The stored offset is relative, so dataOffset is added to make it absolute.
    VertexBufferOffset = dataOffset + reader.ReadUInt32();
  }

  internal void Serialize(BinaryWriter writer, Flver flver)
  {
    writer.Write(_unknown6);

    // VertexDescriptorIndex [Unsigned int field, 4 bytes]
    writer.Write(VertexDescriptorIndex);

    // And write the VertexSize we calculated
    Flver_VertexDescriptor vd = flver.VertexDescriptors[VertexDescriptorIndex];
    writer.Write(vd.GetVertexSize(flver));

    // VertexCount [Signed int field, 4 bytes]
    writer.Write(VertexCount);

    writer.Write(_unknown7);
    writer.Write(_unknown8);

    // Both zeros are later patched by Flver_Mesh.WriteIndicesAndVertices at offsets 24 and 28.
    writer.Write((int)0); // VertexBufferSize
    writer.Write((int)0); // VertexBufferOffset
  }
}
