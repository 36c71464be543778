/*
 * Holds one 32-byte faceset record and its list of 16-bit indices. Deserialize reads the record,
 * including a buffer offset measured from the data section. ReadIndices later reads the indices
 * from that offset. Serialize writes the record with an offset taken from a running counter, not
 * the stored one.
 */
using System.IO;
using UnityEngine;

public class Flver_Faceset
{
	private int _unknown2;
	private int _unknown3;
	private int _unknown4;
	private uint _indexCount;
	private uint _indexBufferOffset;
	private byte[] _unknown5 = new byte[2];
	public uint Flags;
	public bool BackfaceCulling;
	public int[] Indices;

	internal void ReadIndices(BinaryReader reader,  long rootPos)
	{
		// Each index is 16 bits in the file and widened to int; the seek is absolute, so the
		// caller must restore the cursor.
		Indices = new int[_indexCount];
		reader.BaseStream.Position = rootPos + _indexBufferOffset;
		for (int i = 0; i < _indexCount; i++)
		{
			Indices[i] = reader.ReadUInt16();
		}
		// The count and offset are cleared once used; Serialize relies on Indices.Length and the
		// running offset instead.
		_indexCount = 0;
		_indexBufferOffset = 0;
	}

	internal void Deserialize(BinaryReader reader, uint dataOffset)
	{
		Flags = reader.ReadUInt32();
		byte topology = reader.ReadByte();
		// Any value other than 0x01 only logs a warning, and Serialize always writes 0x01.
		if(topology != 0x01) { Debug.LogWarning($"Unknown topology value {topology} found!"); }
		BackfaceCulling = (reader.ReadByte() == 0x01);
		_unknown5 = reader.ReadBytes(2);
		_indexCount = reader.ReadUInt32();
		// Adding dataOffset makes the value relative to rootPos, which ReadIndices then adds.
		_indexBufferOffset = dataOffset + reader.ReadUInt32();
		reader.BaseStream.Seek(4, SeekOrigin.Current); // index buffer length
		_unknown2 = reader.ReadInt32();
		_unknown3 = reader.ReadInt32();
		_unknown4 = reader.ReadInt32();
	}

	internal void Serialize(BinaryWriter writer, ref int runningBufferOffset)
	{
		writer.Write(Flags);
		writer.Write((byte)0x01);
		writer.Write((byte)(BackfaceCulling ? 0x01 : 0x00));
		writer.Write(_unknown5);
		writer.Write(Indices.Length);
		writer.Write(runningBufferOffset);
		// For example, 10 indices take 20 bytes, so an offset of 0 becomes 20; the overshoot of 4
		// raises it to 32, which keeps every buffer start 16-byte aligned.
		runningBufferOffset += Indices.Length * 2;
		int overshoot = runningBufferOffset % 0x10;
		if (overshoot != 0)
		{
			runningBufferOffset += 0x10 - overshoot;
		}
		// The unpadded byte length of this buffer.
		writer.Write(Indices.Length * 2);
		writer.Write(_unknown2);
		writer.Write(_unknown3);
		writer.Write(_unknown4);
	}
}
