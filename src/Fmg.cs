using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// A localized text table mapping integer ids to strings.
/// </summary>
public class Fmg
{
  public Dictionary<int, string> Strings;

  public Fmg()
  {

  }

  /// <summary>
  /// The size argument is not used; reading follows the counts in the header.
  /// </summary>
  public static Fmg FromStream(Stream stream, int size)
  {
    var fmg = new Fmg();
    fmg.ReadStream(stream);
    return fmg;
  }

  protected void ReadStream(Stream stream)
  {
    using (var nstream = new NonClosingStreamWrapper(stream))
    using (var reader = new BinaryReader(nstream))
    {
      // String addresses are relative to where the table starts in the stream.
      long rootPos = stream.Position;

      reader.BaseStream.Seek(4, SeekOrigin.Current); // Header
      var fileSize = reader.ReadInt32();
      reader.BaseStream.Seek(4, SeekOrigin.Current);
      var idCount = reader.ReadInt32();
      var stringCount = reader.ReadInt32();
      var stringCount2 = reader.ReadInt32();

      reader.BaseStream.Seek(4, SeekOrigin.Current);

      FmgIdGroup[] idGroupArray = new FmgIdGroup[idCount];
      for (int i = 0; i < idCount; i++)
      {
        var idGroup = new FmgIdGroup();
        idGroup.Read(reader);
        idGroupArray[i] = idGroup;
      }

      string[] stringArray = new string[stringCount];
      for (int i = 0; i < stringCount; i++)
        stringArray[i] = reader.ReadWStrFromAddress(rootPos);

      Strings = new Dictionary<int, string>();
      for (int idGroupIndex = 0; idGroupIndex < idGroupArray.Length; idGroupIndex++)
      {
        FmgIdGroup idGroup = idGroupArray[idGroupIndex];

        // The end id is inclusive, so ids 10..12 cover three strings from StringIndex onward.
        int groupLength = idGroup.IDEndIndex - idGroup.IDStartIndex + 1;
        for (int strInGroupIndex = 0; strInGroupIndex < groupLength; strInGroupIndex++)
        {
          // Add throws if two groups cover the same id.
          Strings.Add(idGroup.IDStartIndex + strInGroupIndex, stringArray[idGroup.StringIndex + strInGroupIndex]);
        }
      }
    }
  }

  public byte[] GetSerializingBytes()
  {
    using (var stream = new MemoryStream())
    using (var writer = new BinaryWriter(stream))
    {  // Localized to ensure it automatically closes
      var idGroups = new Dictionary<int, List<string>>();
      var stringCount = 0;
      // 'List<string>' cannot be null here, assumes that the data will be far more sequential than discontiguous
      List<string> currentIdGroup = null;
      // Starting at -2 forces a new group even if the first id is -1.
      int lastId = -2; // lastId + 1 = currentId to determine whether to create a new IDGroup

      // Create a sorted list of the keys of the strings object
      var sortedList = new SortedList<int,string>(Strings);

      // Cycle through the ordered list and create the IDGroup and string arrays
      foreach (var kv in sortedList)
      {
        // A gap in the sorted ids starts a new group, so 1,2,3,7 gives the groups [1..3] and [7].
        if (kv.Key - lastId != 1)
        {
          currentIdGroup = new List<string>();
          idGroups[kv.Key] = currentIdGroup;
        }
        stringCount++;
        currentIdGroup.Add(kv.Value);
        lastId = kv.Key;
      }

      // Start the actual writing
      writer.Write((short)0x00);      // always zeroes - padding
      writer.Write((short)0x01);      // endian

      var fileSizePtr = writer.BaseStream.Position;  // Save this for later
      writer.Write(0);       // We should go back and fix this later (file size)
      writer.Write(1);             // format version
      writer.Write(idGroups.Count);  // idGroups.Count
      writer.Write(stringCount);     // stringCount
      var idGroupPtrsPtr = writer.BaseStream.Position;   // Save this for later as well
      writer.Write(0);  // 0xFF << just write zeros for now, fmg probably doesn't care
      writer.Write(0);  // cummPrevStringCount << just write zeros for now, fmg probably doesn't care

      // Write out the IDGroups
      List<string> strings = new List<string>();
      foreach (var group in idGroups)
      {
        writer.Write(strings.Count);
        writer.Write(group.Key);
        // The end id is inclusive, as the reader takes it.
        writer.Write(group.Key + group.Value.Count - 1);
        strings.AddRange(group.Value);
      }

      // Update the idGroupPtrs address
      long tempPtr = writer.BaseStream.Position;
      writer.BaseStream.Position = idGroupPtrsPtr;
      // The string pointer slot is filled with the position where the string addresses begin.
      writer.Write((int)tempPtr);

      // And write the strings after their addresses, filling in each address
      writer.BaseStream.Position = tempPtr + strings.Count * 4;
      for (int i = 0; i < strings.Count; i++)
      {
        long stringPtr = writer.BaseStream.Position;
        writer.BaseStream.Position = tempPtr + i * 4;
        writer.Write((int)stringPtr);
        writer.BaseStream.Position = stringPtr;
        writer.Write(GetNullTerminatedBytes(strings[i]));
      }

      // Update the fileSize
      tempPtr = writer.BaseStream.Position;
      writer.BaseStream.Position = fileSizePtr;
      writer.Write((int)tempPtr);

      writer.BaseStream.Position = tempPtr;

      return (stream.ToArray());
    }
  }

  private byte[] GetNullTerminatedBytes(string str)
  {
    var strData = Encoding.Unicode.GetBytes(str);
    var data = new byte[strData.Length + 2];
    System.Array.Copy(strData, data, strData.Length);
    // The array already holds zeros, so the extra two bytes form the UTF-16 null terminator.
    data[data.Length - 1] = (byte)0x00;

    return data;
  }
}
