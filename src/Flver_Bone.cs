/*
 * Holds one 128-byte bone record. Deserialize reads the fields in file order, and Serialize writes
 * them back in the same order. The name offset is written as zero, and Flver.Serialize fills it 12
 * bytes into the record.
 */
using UnityEngine;
using System.IO;

public class Flver_Bone
{
    private short _firstChildId;
    private short _firstSiblingId;
    private short _copyOfId;

    private Vector3 _bbLower;

    private short _unknown6;
    
    private Vector3 _bbUpper;

    private short _unknown7;
    private short _unknown8;
    
    private byte[] _unknown9;

	/// <summary>
	/// Position in Flver.Bones, set by Flver before Deserialize; it is not part of the record.
	/// </summary>
	internal int Index;

    public string Name;
    public int ParentId;
	internal short IsNub; // Naming is a guess
	public Vector3 Translation;
    public Vector3 EulerRadians;
    public Vector3 Scale;

    internal void Deserialize(BinaryReader reader, long rootPos)
    {
        Translation = reader.ReadVector3();
        // The name is stored as an offset from rootPos, and the string is read from there.
        Name = reader.ReadWStrFromAddress(rootPos);

        EulerRadians = reader.ReadVector3();
        // Read as unsigned, so a stored 0xFFFF becomes 65535; the short cast in Serialize writes
        // the same two bytes back.
        ParentId = reader.ReadUInt16();

        _firstChildId = reader.ReadInt16();

        Scale = reader.ReadVector3();
        _firstSiblingId = reader.ReadInt16();
        _copyOfId = reader.ReadInt16();

        _bbLower = reader.ReadVector3();
		IsNub = reader.ReadInt16();
		
		_unknown6 = reader.ReadInt16();

        _bbUpper = reader.ReadVector3();
        _unknown7 = reader.ReadInt16();
        _unknown8 = reader.ReadInt16();

        // Forty-eight trailing bytes, kept raw and written back unchanged.
        _unknown9 = reader.ReadBytes(48);
    }

	internal void Serialize(BinaryWriter writer)
	{
		writer.Write(Translation.x);
		writer.Write(Translation.y);
		writer.Write(Translation.z);
		// Zero in the name offset field; Flver.Serialize fills it after writing the name strings.
		writer.Write(0);
		writer.Write(EulerRadians.x);
		writer.Write(EulerRadians.y);
		writer.Write(EulerRadians.z);
		writer.Write((short)ParentId);
		writer.Write(_firstChildId);
		writer.Write(Scale.x);
		writer.Write(Scale.y);
		writer.Write(Scale.z);
		writer.Write(_firstSiblingId);
		writer.Write(_copyOfId);
		writer.Write(_bbLower.x);
		writer.Write(_bbLower.y);
		writer.Write(_bbLower.z);
		writer.Write(IsNub);
		writer.Write(_unknown6);
		writer.Write(_bbUpper.x);
		writer.Write(_bbUpper.y);
		writer.Write(_bbUpper.z);
		writer.Write(_unknown7);
		writer.Write(_unknown8);
		writer.Write(_unknown9);
	}
}
