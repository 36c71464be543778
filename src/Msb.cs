/*
 * Parses an MSB map layout from a stream into arrays of models, events, points and parts. It reads
 * four sections in a fixed order: model, event, point, then parts. Each section starts with a
 * header string that must match an expected name, followed by an entry count and a table of int
 * offsets measured from the stream's start position. Each entry is parsed by jumping to its offset
 * and then going back to the table, so the reader's position is the only state carried from one
 * section to the next. FromFile opens a file and passes it to FromStream.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System;

/// <summary>
/// Parsed MSB data; FromStream creates and fills it, and each array holds only the entries that
/// were parsed.
/// </summary>
public class Msb
{
	public Msb_Model[] Models
	{
		get;
		set;
	}
	
	public Msb_Event[] Events
	{
		get;
		set;
	}
	
	public Msb_Point[] Points
	{
		get;
		set;
	}
	
	public Msb_Parts[] Parts
	{
		get;
		set;
	}

	/// <summary>
	/// Opens the file read-only and passes its length, cast to int, to FromStream. Only a missing
	/// file is caught and turned into a null result; header mismatches and other I/O errors still
	/// throw.
	/// </summary>
	public static Msb FromFile(string filename)
	{
		Debug.Log($"Parsing {filename}");
		try
		{
			using(var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
			{
				return FromStream(stream, (int)(new FileInfo(filename)).Length);
			}
		}
		catch(FileNotFoundException)
		{
			Debug.LogError($"Msb: File not found: \"{filename}\"");
			return null;
		}
	}
	
	public static Msb FromStream(Stream stream, int size)
	{
		// All section and entry offsets are added to this start position, so the stream must be
		// positioned at the start of the MSB data before the call.
		long initialPosition = stream.Position;

		// The caller's stream goes through NonClosingStreamWrapper before the BinaryReader wraps
		// it, so disposing the reader acts on the wrapper.
		using(var wrapper = new NonClosingStreamWrapper(stream))
		using(var reader = new BinaryReader(wrapper))
		{
			var msb = new Msb();
			
			// MODEL CHUNK
			reader.BaseStream.Seek(4, SeekOrigin.Current);
			string header = reader.ReadStrFromAddress(initialPosition);
			// A wrong or misplaced header stops the whole parse with an exception; no partial Msb
			// is returned.
			if (header != "MODEL_PARAM_ST")
			{
				throw new Exception("Model section has invalid block header");
			}
			var models = new List<Msb_Model>();
			var modelCount = reader.ReadInt32();
			for (int i = 0; i < modelCount; i++)
			{
				int modelPointer = reader.ReadInt32();
				// A zero offset marks an empty table slot; it is skipped and the reader is already
				// at the next slot.
				if (modelPointer == 0)
				{
					continue;
				}
				long modelSavePos = reader.BaseStream.Position;

				// Entry offsets are relative to the MSB start: with initialPosition 0x100 and
				// modelPointer 0x40, the entry is read at 0x140.
				reader.BaseStream.Position = initialPosition + modelPointer;
				string modelName = reader.ReadStrFromAddress(reader.BaseStream.Position);
				if (modelName == string.Empty)
				{
					// The last entry links to the next section: its header is read on from past its first int.
					if (i < modelCount - 1) reader.BaseStream.Position = modelSavePos;
					continue;
				}
				var model = new Msb_Model();
				models.Add(model);
				model.Name = modelName;
				model.Type = reader.ReadInt32();
				
				// Unknown
				reader.BaseStream.Seek(4, SeekOrigin.Current);
				
				// The filename is read with the same base as the entry itself (initialPosition +
				// modelPointer), so its offset is measured from the entry and not from the file.
				model.Filename = reader.ReadStrFromAddress(initialPosition + modelPointer);
				
				// Unknown
				reader.BaseStream.Seek(4, SeekOrigin.Current);
				
				// Returns to the table so that the next loop pass reads the next offset.
				reader.BaseStream.Position = modelSavePos;
			}
			msb.Models = models.ToArray();
			
			// EVENT CHUNK
			header = reader.ReadStrFromAddress(initialPosition);
			if (header != "EVENT_PARAM_ST")
			{
				throw new Exception("Event section has invalid block header");
			}
			var events = new List<Msb_Event>();
			var eventCount = reader.ReadInt32();
			for (int i = 0; i < eventCount; i++)
			{
				int eventPointerOffset = reader.ReadInt32();
				if (eventPointerOffset == 0)
				{
					continue;
				}
				long eventSavePos = reader.BaseStream.Position;
				// Unlike models, the event's inner offsets (op1, op2) are measured from
				// eventPosition, the entry's own start.
				reader.BaseStream.Position = initialPosition + eventPointerOffset;
				
				long eventPosition = reader.BaseStream.Position;
				int pointerOffset = reader.ReadInt32();
				// A zero first int plays the same role as the empty model name: it ends the table,
				// and for the last slot the position is left there so the next header read
				// continues from it.
				if (pointerOffset == 0)
				{
					if (i < eventCount - 1) reader.BaseStream.Position = eventSavePos;
					continue;
				}
				// Steps back over the int that was just checked, so the Shift-JIS name read starts
				// at the entry's first field.
				reader.BaseStream.Position -= 4;
				string eventName = reader.ReadShiftJisStrFromAddress(reader.BaseStream.Position);
				var e = new Msb_Event();
				e.Name = eventName;

				// Unknown
				reader.BaseStream.Seek(4, SeekOrigin.Current);
				
				var eventType = reader.ReadInt32();
				// Only types 0 to 2 have enum names; the other codes handled by the switch below
				// are kept as unnamed enum values.
				e.Type = (Msb_Event.EventType) eventType;
				
				// Unknown
				reader.BaseStream.Seek(4, SeekOrigin.Current);
				
				// Next: Two numbers indexed from eventPointer pointing to two type-strings
				int op1ValuesPointer = reader.ReadInt32();
				long backup = reader.BaseStream.Position;
				// Jumps to the four-int op1 block. The position saved in backup lets the loop
				// continue with the op2 pointer.
				reader.BaseStream.Position = eventPosition + op1ValuesPointer;

				// Value 1 - 4 bytes, index 0 - 3, possibly model name index?
				e.Op1Element0 = reader.ReadInt32();
				
				// Value 2 - 4 bytes, index 4 - 7, point index - used for entity, light, or particle settings
				e.PointIndex = reader.ReadInt32();
				
				// Value 3 - 4 bytes, index 8 - 11, model name index?
				e.Op1Element2 = reader.ReadInt32();
				
				// Value 4 - 4 bytes, index 12 - 15, 0 or 524288
				e.Op1Element3 = reader.ReadInt32();

			    reader.BaseStream.Position = backup;

				// Next: get pointer to the settings section, immediately after the index types?/points
				int op2ValuesPointer = reader.ReadInt32();
				backup = reader.BaseStream.Position;
				// tempPosition and backup both mark the spot just past the op2 pointer.
				long tempPosition = reader.BaseStream.Position;
				int elements = 0;
				// The event type alone decides how many ints the settings block holds. For
				// example, type 5 reads 64 ints from eventPosition + op2ValuesPointer. A type not
				// listed here leaves elements at 0, so Op2Elements ends up empty and nothing is
				// read.
				switch (eventType)
				{
					case 0:
					case 2:
						// Read 1 int (4 bytes)
						elements = 1;
						break;
					case 1:
					case 6:
						// Read 2 int (8 bytes)
						elements = 2;
						break;
					case 7:
					case 8:
					case 9:
					case 10:
						// Read 4 ints (16 bytes)
						elements = 4;
						break;
					case 11:
						// Read 8 ints (32 bytes)
						elements = 8;
						break;
					case 4:
						// Read 13 uints (52 bytes)
						elements = 13;
						break;
					case 3:
						// Read 16 uints (64 bytes)
						elements = 16;
						break;
					case 5:
						// Read 64 uints (256 bytes)
						elements = 64;
						break;
				}
			
				// Move forward to the end of that
				reader.BaseStream.Position = eventPosition + op2ValuesPointer;
				e.Op2Elements = new int[elements];
				for (int j = 0; j < elements; j++)
				{
					var eventSetting = reader.ReadInt32();
					e.Op2Elements[j] = eventSetting;
				}
				
				// Not sure what this is
				reader.BaseStream.Position = tempPosition;
				
				// Unknown
				reader.BaseStream.Seek(4, SeekOrigin.Current);
				
				events.Add(e);
				// Returns to the offset table. The reads inside the entry do not need to end at
				// any particular place.
				reader.BaseStream.Position = eventSavePos;
			}
			msb.Events = events.ToArray();
			
			// POINT CHUNK
			header = reader.ReadStrFromAddress(initialPosition);
			if (header != "POINT_PARAM_ST")
			{
				throw new Exception("Point section has invalid block header");
			}
			var points = new List<Msb_Point>();
			var pointCount = reader.ReadInt32();
			for (int i = 0; i < pointCount; i++)
			{
				int pointerOffset = reader.ReadInt32();
				if (pointerOffset == 0)
				{
					continue;
				}
				long pointTablePos = reader.BaseStream.Position;
				// Point offsets, like model offsets, are relative to the MSB start; the shape data
				// offset below is added on top of this entry base.
				reader.BaseStream.Position = initialPosition + pointerOffset;
				string pointName = reader.ReadShiftJisStrFromAddress(reader.BaseStream.Position);
				if (pointName == string.Empty)
				{
					if (i < pointCount - 1) reader.BaseStream.Position = pointTablePos;
					continue;
				}
				var point = new Msb_Point();
				point.Name = pointName;
				
				// Unknown
				reader.BaseStream.Seek(8, SeekOrigin.Current);
				
				// Type?
				point.Type = (Msb_Point.PointType) reader.ReadInt32();
				point.Pos = reader.ReadVector3();
				point.Rot = reader.ReadVector3();
				
				// Unknown
				reader.BaseStream.Seek(8, SeekOrigin.Current);
				
				int infosPointer = reader.ReadInt32();
				long savePos = reader.BaseStream.Position;
				// Only spheres and boxes have shape data. Other types leave Radius at 0 and
				// Dimensions at the zero vector.
				switch (point.Type)
				{
					case Msb_Point.PointType.Sphere:
						// The shape data offset is relative to the point entry: initialPosition +
						// pointerOffset + infosPointer.
						reader.BaseStream.Position = initialPosition + pointerOffset + infosPointer;
						point.Radius = reader.ReadSingle();
						reader.BaseStream.Position = savePos;
						break;
					case Msb_Point.PointType.Box:
						reader.BaseStream.Position = initialPosition + pointerOffset + infosPointer;
						Vector3 vec = reader.ReadVector3();
						// Swaps the stored y and z values: a stored (1, 2, 3) becomes Dimensions
						// (1, 3, 2).
						point.Dimensions = new Vector3(vec.x, vec.z, vec.y);
						reader.BaseStream.Position = savePos;
						break;
				}

				// Unknown
				reader.BaseStream.Seek(4, SeekOrigin.Current);
				
				points.Add(point);
				// Returns to the point table before reading the next offset.
				reader.BaseStream.Position = pointTablePos;
			}
			msb.Points = points.ToArray();
			
			// PARTS SECTION
			header = reader.ReadStrFromAddress(initialPosition);
			if (header != "PARTS_PARAM_ST")
			{
				throw new Exception("Parts section has invalid block header");
			}
			var parts = new List<Msb_Parts>();
			var partsCount = reader.ReadInt32();
			for (int i = 0; i < partsCount; i++)
			{
				int pointerOffset = reader.ReadInt32();
				if (pointerOffset == 0)
				{
					continue;
				}
				long partsPos = reader.BaseStream.Position;
				// Part offsets are relative to the MSB start. An empty name ends the table, as it
				// does for models and points.
				reader.BaseStream.Position = initialPosition + pointerOffset;
				string partsName = reader.ReadStrFromAddress(reader.BaseStream.Position);
				if (partsName == string.Empty)
				{
					if (i < partsCount - 1) reader.BaseStream.Position = partsPos;
					continue;
				}
				var p = new Msb_Parts();
				p.Name = partsName;
				// Values other than the five named part types are kept as unnamed enum values.
				p.Type = (Msb_Parts.MsbPartType) reader.ReadInt32();
				
				// Unknown
				reader.BaseStream.Seek(4, SeekOrigin.Current);
				
				p.ModelIndex = reader.ReadInt32();
				
				// Unknown
				reader.BaseStream.Seek(4, SeekOrigin.Current);
				// Translation, Euler and Scale are read as three consecutive vectors after the
				// 4-byte skip.
				p.Translation = reader.ReadVector3();
				p.Euler = reader.ReadVector3();
				p.Scale = reader.ReadVector3();
				parts.Add(p);
				reader.BaseStream.Position = partsPos;
			}
			msb.Parts = parts.ToArray();
			
			return msb;
		}
	}
}

/// <summary>
/// Holds one parsed event. Every field is filled by Msb.FromStream.
/// </summary>
public class Msb_Event
{
	public string Name;

	public EventType Type;

	/// <summary>
	/// Op1Element0, PointIndex, Op1Element2 and Op1Element3 are the four consecutive ints of the
	/// event's op1 block, kept raw.
	/// </summary>
	public int Op1Element0;

	public int PointIndex;

	public int Op1Element2;

	public int Op1Element3;

	/// <summary>
	/// Its length is set by the event type switch in FromStream (1, 2, 4, 8, 13, 16 or 64), or 0
	/// for an unlisted type.
	/// </summary>
	public int[] Op2Elements;

	// Matches MSB spec:
	public enum EventType
	{
		PointLight = 0,
		Audio = 1,
		Particles = 2,
	}
}

/// <summary>
/// Holds one parsed model entry. Type is the raw int read right after the name.
/// </summary>
public class Msb_Model
{
	public string Name;
	
	public int Type;
	
	public string Filename;
}

public class Msb_Parts
{
	public enum MsbPartType
	{
		MapPiece = 0,
		Objects = 1,
		Entities = 2,
		Unknown_0x4 = 4,
		CollisionData = 5,
	}
	
	/// <summary>
	/// The internal fields are set by FromStream and can only be read from inside the same
	/// assembly.
	/// </summary>
	internal string Name;
	
	public MsbPartType Type;
	
	internal int ModelIndex;

	internal Vector3 Translation;

	internal Vector3 Euler;

	internal Vector3 Scale;
}

public class Msb_Point
{
	public enum PointType
	{
		Unknown0 = 0,
		Sphere = 2,
		Unknown3 = 3,
		Box = 5,
	}
	
	public string Name;

	public PointType Type;

	public Vector3 Pos;

	public Vector3 Rot;
	
	/// <summary>
	/// Only set for Sphere points; it stays 0 otherwise.
	/// </summary>
	public float Radius;

	/// <summary>
	/// Only set for Box points, with the stored y and z swapped.
	/// </summary>
	public Vector3 Dimensions;
}
