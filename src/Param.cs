/*
 * Reads and writes a param table: a header with a name and a row count, a table of 12-byte entries
 * (ID, data offset, name offset), then each row's data block and Shift-JIS name. Every row gets
 * the same data length, worked out from header fields. After ReadColumns maps a Paramdef's column
 * names to byte ranges, the typed getters cut a column out of a row's Data. GetSerializingBytes
 * writes the same layout back, filling in each offset once the data and names it points to have
 * been placed.
 */
using UnityEngine;
using System.IO;

public class Param
{
	public string Name;

	public ParamRow[] Rows;

	private System.Collections.Generic.Dictionary<string, ColumnInfo> _columns;

	public static Param FromStream(Stream stream, int size)
	{
		Param param = new Param();
		param.ReadStream(stream);
		return param;
	}

	protected void ReadStream(Stream stream)
	{
		
		using(var wrapper = new NonClosingStreamWrapper(stream))
		using(var reader = new BinaryReader(wrapper))
		{
			// The row entries' data and name offsets are added to this position.
			long headerStart = stream.Position;
			
			var fileSize = reader.ReadInt32();
			var headerSize = reader.ReadInt16();
			
			// unknown, unused, some kind of magic number
			reader.BaseStream.Seek(4, SeekOrigin.Current);

			short rowCount = reader.ReadInt16();
			Name = ReadFixedLengthString(reader, 32, System.Text.Encoding.GetEncoding(932));

			// unknown
			reader.BaseStream.Seek(4, SeekOrigin.Current);

			// The first int is where the names begin, so this gives bytes per row. With 3 rows,
			// headerSize 0x54 and that int 0x84: (0x84 - 0x54) / 3 = 16. A zero row count throws a
			// divide-by-zero exception.
			int dataLength = (fileSize - headerSize) / rowCount;

			Rows = new ParamRow[rowCount];
			for(var i = 0; i < rowCount; i++)
			{
				var row = new ParamRow();
				// Each Read restores the position after its jumps, so the next entry is read right
				// after this one.
				row.Read(reader, dataLength, headerStart);
				Rows[i] = row;
			}
		}
	}

	/// <summary>
	/// Cuts the text at the first zero byte: "ABC" followed by zeros gives "ABC", and with no zero
	/// byte all the bytes are decoded.
	/// </summary>
	private string ReadFixedLengthString(BinaryReader reader, int length, System.Text.Encoding encoding)
	{
		var bytes = reader.ReadBytes(length);
		int strLength = System.Array.IndexOf(bytes, (byte)0);
		if (strLength < 0)
		{
			strLength = bytes.Length;
		}
		return encoding.GetString(bytes, 0, strLength);
	}
    
    public byte[] GetSerializingBytes()
    {
        using (var ms = new MemoryStream())
        using (var writer = new BinaryWriter(ms))
        {
            long headerSavePos = writer.BaseStream.Position;
            // Placeholder for where the names begin, patched once that is known.
            writer.Write(0);
            // These writes mirror ReadStream's header: headerSize (where the row data begins,
            // after this 48-byte header and the 12-byte entries), the four bytes the reader
            // skips, then the row count, for 48 bytes in all.
            writer.Write((short)(0x30 + Rows.Length * 12));
            writer.Write((short)1);
            writer.Write((short)2);
            writer.Write((short)Rows.Length);
            writer.Write(GetFixedLengthBytes(Name, 32));
            // Fills the four bytes that ReadStream skips after the name, so the row entries start
            // at 0x30.
            writer.Write(512);
            
            // Holds, for each row, the positions of its two placeholder offsets in the entry
            // table.
            var saveList = new long[Rows.Length][];
            for (int i = 0; i < Rows.Length; i++)
            {
                var row = Rows[i];
                saveList[i] = row.Write(writer);
            }
            // Data blocks follow the entry table in row order. Each block's absolute position in
            // the buffer is written into its entry; because the buffer starts at 0, this matches
            // the header-relative offsets that Read expects. Rows need Data of equal length, since
            // the reader uses a single length.
            for (int i = 0; i < saveList.Length; i++)
            {
                var saveGroup = saveList[i];
                var savePos = writer.BaseStream.Position;
                writer.BaseStream.Position = saveGroup[0];
                writer.Write((int) savePos);
                writer.BaseStream.Position = savePos;
                writer.Write(Rows[i].Data);
            }
            
            long namesStart = writer.BaseStream.Position;
            // Names follow all the data, and their offsets are patched in the same way.
            for (int i = 0; i < saveList.Length; i++)
            {
                var saveGroup = saveList[i];
                var savePos = writer.BaseStream.Position;
                writer.BaseStream.Position = saveGroup[1];
                writer.Write((int) savePos);
                writer.BaseStream.Position = savePos;
                writer.Write(GetNullTerminatedBytes(Rows[i].Name));
            }
            
            long fileEnd = writer.BaseStream.Position;
            writer.BaseStream.Position = headerSavePos;
            writer.Write((int) namesStart);
            writer.BaseStream.Position = fileEnd;

            // ToArray returns the whole buffer, whatever the current position is.
            return ms.ToArray();
        }
    }

    private byte[] GetFixedLengthBytes(string str, int length)
    {
        var bytes = new byte[length];
        byte[] strBytes = System.Text.Encoding.GetEncoding(932).GetBytes(str);
        // Names longer than 32 bytes are cut and shorter ones are zero-padded, in Shift-JIS as
        // ReadStream reads them.
        System.Array.Copy(strBytes, bytes, System.Math.Min(strBytes.Length, length));
        return bytes;
    }
    
    private byte[] GetNullTerminatedBytes(string str)
    {
        // Shift-JIS, as ParamRow.Read reads names; one byte more leaves the trailing zero.
        byte[] bytes = new byte[System.Text.Encoding.GetEncoding(932).GetByteCount(str) + 1];
        byte[] strBytes = System.Text.Encoding.GetEncoding(932).GetBytes(str);
        System.Array.Copy(strBytes, bytes, strBytes.Length);
        bytes[bytes.Length - 1] = 0x00;
        return bytes;
    }

    /// <summary>
    /// Gives each column a byte offset equal to the sum of the sizes before it: sizes 4, 2, 1 give
    /// offsets 0, 4, 6. Two columns with the same NameEN make Dictionary.Add throw.
    /// </summary>
    internal void ReadColumns(Paramdef paramdef)
    {
        int offset = 0;
        _columns = new System.Collections.Generic.Dictionary<string, ColumnInfo>();
        for(int i = 0; i < paramdef.Columns.Length; i++)
        {
            ParamdefColumn column = paramdef.Columns[i];
            ColumnInfo columnInfo = new ColumnInfo();
            columnInfo.Offset = offset;
            columnInfo.Size = column.Size;
            _columns.Add(column.NameEN, columnInfo);
            offset += column.Size;
        }
    }
    
    /// <summary>
    /// ReadColumns must be called first. An unknown column name throws KeyNotFoundException.
    /// </summary>
    private byte[] GetColumnBytes(ParamRow row, string columnName)
    {
        ColumnInfo columnInfo = _columns[columnName];
        byte[] value = new byte[columnInfo.Size];
        System.Array.Copy(row.Data, columnInfo.Offset, value, 0, columnInfo.Size);
        return value;
    }
    
    internal float GetF32(ParamRow row, string columnName)
    {
        var value = GetColumnBytes(row, columnName);
        // BitConverter decodes the bytes in the machine's byte order.
        return System.BitConverter.ToSingle(value, 0);
    }
    
    internal uint GetU32(ParamRow row, string columnName)
    {
        var value = GetColumnBytes(row, columnName);
        return System.BitConverter.ToUInt32(value, 0);
    }

    internal int GetS32(ParamRow row, string columnName)
    {
        var value = GetColumnBytes(row, columnName);
        return System.BitConverter.ToInt32(value, 0);
    }

    internal ushort GetU16(ParamRow row, string columnName)
    {
        var value = GetColumnBytes(row, columnName);
        return System.BitConverter.ToUInt16(value, 0);
    }

    internal short GetS16(ParamRow row, string columnName)
    {
        var value = GetColumnBytes(row, columnName);
        return System.BitConverter.ToInt16(value, 0);
    }

    /// <summary>
    /// GetU8 and GetDummy8 both return only the first byte of the column.
    /// </summary>
    internal byte GetU8(ParamRow row, string columnName)
    {
        var value = GetColumnBytes(row, columnName);
        return value[0];
    }

    internal byte GetDummy8(ParamRow row, string columnName)
    {
        var value = GetColumnBytes(row, columnName);
        return value[0];
    }

    private class ColumnInfo
    {
        public int Offset;
        public int Size;
    }
}

public class ParamRow
{
	public int ID;
	public byte[] Data;

	public string Name;

	/// <summary>
	/// thisPos is the table's header start, and both offsets are relative to it. The position is
	/// restored after each jump so the caller keeps reading entries in order.
	/// </summary>
	internal void Read(BinaryReader reader, int dataLength, long thisPos)
	{
		ID = reader.ReadInt32();
		int dataOffset = reader.ReadInt32();
		int nameOffset = reader.ReadInt32();

		long pos = reader.BaseStream.Position;
		reader.BaseStream.Position = thisPos + dataOffset;
		Data = reader.ReadBytes(dataLength);
		reader.BaseStream.Position = pos;

		pos = reader.BaseStream.Position;
		reader.BaseStream.Position = thisPos + nameOffset;
		Name = reader.ReadShiftJisStrFromHere();
		reader.BaseStream.Position = pos;
	}
    
    /// <summary>
    /// Writes the ID and two zero placeholders, then returns the placeholder positions as [data
    /// offset, name offset] so that Param can patch them later.
    /// </summary>
    internal long[] Write(BinaryWriter writer)
    {
        long[] saveGroup = new long[2];
        
        writer.Write(ID);
        saveGroup[0] = writer.BaseStream.Position;
        writer.Write(0);
        saveGroup[1] = writer.BaseStream.Position;
        writer.Write(0);
        return saveGroup;
    }
}
