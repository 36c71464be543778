/*
 * Three ints read in order: the first string index, then the inclusive start and end ids.
 */
using System.IO;

public class FmgIdGroup
{
  public int StringIndex;
  public int IDStartIndex;
  public int IDEndIndex;

  public FmgIdGroup()
  {

  }

  internal void Read(BinaryReader reader)
  {
    StringIndex = reader.ReadInt32();
    IDStartIndex = reader.ReadInt32();
    IDEndIndex = reader.ReadInt32();
  }
}
