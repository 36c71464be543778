/*
 * Holds one material parameter as a Name and Value string pair, plus three uint fields and 12 raw
 * bytes that are read and written back unchanged. Deserialize reads Value, then Name, then the raw
 * fields, and Serialize writes them in the same order.
 */
using System.IO;

using static BinaryReaderExtensions;

public class Flver_MaterialParameter
{
  private uint _unknown1;
  private uint _unknown2;
  private uint _unknown3;
  private byte[] _unknown4 = new byte[0xC];

  public string Name;
  public string Value = string.Empty;

  public Flver_MaterialParameter()
  {
  }

  internal Flver_MaterialParameter(uint unknown1, uint unknown2, uint unknown3, byte[] unknown4)
  {
    _unknown1 = unknown1;
    _unknown2 = unknown2;
    _unknown3 = unknown3;
    if (unknown4 != null)
    {
      _unknown4 = new byte[unknown4.Length];
      System.Array.Copy(unknown4, _unknown4, unknown4.Length);
    }
    else _unknown4 = new byte[0xC];
  }

  /// <summary>
  /// Searches only this material's slice of the shared parameter list and returns the first match,
  /// or null if there is none; for example, FirstParameterIndex 4 with ParameterCount 3 checks
  /// indices 4, 5 and 6.
  /// </summary>
  internal static Flver_MaterialParameter GetByName(Flver flver, Flver_Material material, string paramName)
  {
    Flver_MaterialParameter parameter = null;
    for (uint i = material.FirstParameterIndex; i < material.FirstParameterIndex + material.ParameterCount; i++)
    {
      var currentParameter = flver.MaterialParameters[i];
      if (currentParameter.Name == paramName)
      {
        parameter = currentParameter;
        break;
      }
    }

    return parameter;
  }

  internal Flver_MaterialParameter Clone()
  {
    // The constructor copies the 12 bytes into a new array, so the clone does not share them with
    // this parameter.
    var parameter = new Flver_MaterialParameter(_unknown1, _unknown2, _unknown3, _unknown4)
    {
      Value = Value,
      Name = Name
    };

    return parameter;
  }

  internal void Deserialize(BinaryReader reader, long rootPos)
  {
    Value = reader.ReadWStrFromAddress(rootPos);

    Name = reader.ReadWStrFromAddress(rootPos);

    _unknown1 = reader.ReadUInt32();
    _unknown2 = reader.ReadUInt32();
    _unknown3 = reader.ReadUInt32();
    _unknown4 = reader.ReadBytes(0xC);
  }

  internal void Serialize(BinaryWriter writer)
  {
    // Zeros fill the two slots that Deserialize reads Value and Name from.
    writer.Write((int)0);
    writer.Write((int)0);

    // Not sure if these are needed
    writer.Write(_unknown1);
    writer.Write(_unknown2);
    writer.Write(_unknown3);

    // Or this
    writer.Write(_unknown4);
  }
}
