/*
 * Parses an MTD material file into its original filename, a list of typed constants and a list of
 * parameter names. It also builds a Unity Material whose shader is picked from those constants and
 * from the textures supplied. Parsing is purely sequential: fixed skips are mixed with
 * length-prefixed strings and markers, and each string and marker moves the position up to a
 * multiple of 4. GetMaterial reads Constants and HasParameter reads Parameters, so both need an
 * Mtd returned by FromStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public class Mtd
{
	public string OriginalFilename;

	public Mtd_Parameter[] Constants;

	public Mtd_Parameter[] Parameters;

	/// <summary>
	/// The four signature bytes that are compared after the leading header skips.
	/// </summary>
	private static readonly byte[] Signature = new ASCIIEncoding().GetBytes("MTD ");

	/// <summary>
	/// Opens the file read-only and passes it to FromStream. Only a missing file is caught, logged
	/// and turned into null.
	/// </summary>
	public static Mtd FromFile(string filename)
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
			Debug.LogError($"Mtd: File not found: \"{filename}\"");
			return null;
		}
	}

	/// <summary>
	/// ReadPaddedMarker aligns on the stream's absolute position, so this parse assumes the MTD
	/// data starts at a multiple-of-4 position in the stream.
	/// </summary>
	public static Mtd FromStream(Stream stream, int size)
	{
		using(var wrapper = new NonClosingStreamWrapper(stream))
		using(var reader = new BinaryReader(wrapper))
		{
			Mtd mtd = new Mtd();

			reader.BaseStream.Seek(4, SeekOrigin.Current);
			UInt32 fileSize = reader.ReadUInt32();

			// I'm not sure what this it but when the material was parsed 
			// its 02 00 and in compiled versions of the mtd it becomes 01 00
			reader.BaseStream.Seek(36, SeekOrigin.Current);

			// "MTD" signature
			byte[] sign = reader.ReadBytes(Signature.Length);
			// A signature that differs in any byte throws, and nothing after it is read.
			for (var i = 0; i < sign.Length; i++)
			{
				if (sign[i] != Signature[i])
				{
					throw new System.IO.IOException("Invalid Signature for MTD File");
				}
			}

			reader.BaseStream.Seek(32, SeekOrigin.Current);
			mtd.OriginalFilename = ReadString(reader);

			// Skips a length-prefixed block without reading it, then aligns past its marker.
			UInt32 length = reader.ReadUInt32();
			reader.BaseStream.Seek(length, SeekOrigin.Current);
			ReadPaddedMarker(reader);

			reader.BaseStream.Seek(32, SeekOrigin.Current);

			// READ CONSTANTS
			UInt32 constantsUint = reader.ReadUInt32();
			// One entry for each stored constant. Each one is marked External, which separates
			// constants from parameters; parameters keep the default type.
			mtd.Constants = new Mtd_Parameter[constantsUint];
			for (int i = 0; i < constantsUint; i++)
			{
				var constant = new Mtd_Parameter() { ParameterType = Mtd_ParameterType.External };
				mtd.Constants[i] = constant;
				reader.BaseStream.Seek(16, SeekOrigin.Current);
				ReadPaddedMarker(reader);

				constant.Name = ReadString(reader);
				string valueType = ReadString(reader);
				reader.BaseStream.Seek(28, SeekOrigin.Current);

				// The type string decides how many bytes are read. An unlisted type reads no value
				// and leaves ValueType at its default, and the marker skip that follows still
				// moves the position.
				switch (valueType)
				{
					case "bool":
						{
							constant.ValueType = Mtd_ParameterValueType.Bool;
							// Reads a single byte. The marker skip below then moves past one more
							// byte and pads up to the next multiple of 4.
							constant.Value_Bool = reader.ReadBoolean();
							break;
						}
					case "int":
						{
							constant.ValueType = Mtd_ParameterValueType.Int;
							constant.Value_Int = reader.ReadInt32();
							break;
						}
					case "float":
						{
							constant.ValueType = Mtd_ParameterValueType.Float;
							constant.Value_Float = reader.ReadFloat();
							break;
						}
					case "float2":
						{
							constant.ValueType = Mtd_ParameterValueType.Float2;
							constant.Value_Float2 = new float[2];
							constant.Value_Float2[0] = reader.ReadFloat();
							constant.Value_Float2[1] = reader.ReadFloat();
							break;
						}
					case "float3":
						{
							constant.ValueType = Mtd_ParameterValueType.Float3;
							constant.Value_Float3 = new float[3];
							constant.Value_Float3[0] = reader.ReadFloat();
							constant.Value_Float3[1] = reader.ReadFloat();
							constant.Value_Float3[2] = reader.ReadFloat();
							break;
						}
					case "float4":
						{
							constant.ValueType = Mtd_ParameterValueType.Float4;
							constant.Value_Float4 = new float[4];
							constant.Value_Float4[0] = reader.ReadFloat();
							constant.Value_Float4[1] = reader.ReadFloat();
							constant.Value_Float4[2] = reader.ReadFloat();
							constant.Value_Float4[3] = reader.ReadFloat();
							break;
						}
				}

				ReadPaddedMarker(reader);
				reader.BaseStream.Seek(4, SeekOrigin.Current);
			}

			// READ PARAMETERS
			reader.BaseStream.Seek(4, SeekOrigin.Current);
			UInt32 paramsUint = reader.ReadUInt32();
			mtd.Parameters = new Mtd_Parameter[paramsUint];
			// Only each parameter's name is kept; everything else in the entry is skipped by fixed
			// amounts and markers.
			for (int i = 0; i < paramsUint; i++)
			{
				var param = new Mtd_Parameter();
				mtd.Parameters[i] = param;
				reader.BaseStream.Seek(16, SeekOrigin.Current);
				ReadPaddedMarker(reader);

				param.Name = ReadString(reader);
				reader.BaseStream.Seek(4, SeekOrigin.Current);
				ReadPaddedMarker(reader);
				reader.BaseStream.Seek(4, SeekOrigin.Current);
			}
			reader.BaseStream.Seek(24, SeekOrigin.Current);

			return mtd;
		}
	}

	/// <summary>
	/// Reads a uint length, that many bytes, then a marker, and decodes the bytes as ASCII. With
	/// length 5 at position 0x20, the bytes are at 0x24 to 0x28, the marker skip moves to 0x2A, and
	/// alignment ends at 0x2C.
	/// </summary>
	private static string ReadString(BinaryReader reader)
	{
		uint length = reader.ReadUInt32();
		var str = reader.ReadBytes((int)length);
		ReadPaddedMarker(reader);
		return Encoding.ASCII.GetString(str);
	}

	/// <summary>
	/// Skips one byte, then pads to the next multiple of 4. From 0x105 the position goes to 0x106
	/// and then 0x108; from 0x103 it goes to 0x104 and stops.
	/// </summary>
	private static void ReadPaddedMarker(BinaryReader reader)
	{
		reader.BaseStream.Seek(1, SeekOrigin.Current);

		var remainder = reader.BaseStream.Position % 4;
		if (remainder != 0)
		{
			reader.BaseStream.Seek(4 - remainder, SeekOrigin.Current);
		}
	}

	/// <summary>
	/// A linear scan with an exact, case-sensitive name match. Parameters must already have been
	/// filled by FromStream.
	/// </summary>
	internal bool HasParameter(string paramName)
	{
		for(var i = 0; i < Parameters.Length; i++)
		{
			if(Parameters[i].Name == paramName)
			{
				return true;
			}
		}
		return false;
	}
	
	static Dictionary<string, int> textureMatArgsCount = null;
	static Dictionary<string, int> shaderMatArgsCount = null;
	/// <summary>
	/// At least one of the five textures must be given. The shader name is "DarkSouls/", then an
	/// optional blend folder, then "Phn_", then five 3-character slots, then "Csd", plus "_Cul"
	/// when cullBackfaces is set. Blend mode 1 with only diffuse and normal, culled, gives
	/// "DarkSouls/Cutout/Phn_Dif___Bmp______Csd_Cul". normalDetail changes the textures set but
	/// never the shader name.
	/// </summary>
	public Material GetMaterial(Texture2D diffuse, Texture2D normal, Texture2D normalDetail, Texture2D specular, Texture2D light, bool cullBackfaces)
	{
		if(diffuse == null && normal == null && normalDetail == null && specular == null && light == null)
		{
			throw new InvalidOperationException("No textures provided to create a material from!");
		}
		var sb = new StringBuilder();
		sb.Append("DarkSouls/");
		
		bool hasWaterColor = false;
		bool hasSnowColor = false;
		
		Mtd_Parameter blendMode = null;
		Mtd_Parameter detailUV = null;
		Mtd_Parameter bumpPower = null;
		Mtd_Parameter specPower = null;
		
		// When a constant name appears more than once, the last one read wins.
		for(var i = 0; i < Constants.Length; i++)
		{
			var ct = Constants[i];
			switch(ct.Name)
			{
				case "g_BlendMode":
					blendMode = ct;
					break;
				case "g_DetailBump_UVScale":
					detailUV = ct;
					break;
				case "g_DetailBump_BumpPower":
					bumpPower = ct;
					break;
				case "g_SpecularPower":
					specPower = ct;
					break;
				case "g_WaterColor":
					hasWaterColor = true;
					break;
				case "g_SnowColor":
					hasSnowColor = true;
					break;
			}
		}
		
		if(blendMode != null)
		{
			if(blendMode.Value_Int == 1) // CutOff
			{
				sb.Append("Cutout/");
			}
			else if (blendMode.Value_Int == 2) // Alpha
			{
				sb.Append("Alpha/");
			}
			else if (blendMode.Value_Int == 3) // also Alpha, but with Water/Snow flags
			{
				// Snow takes precedence over water. Mode 3 with neither flag adds no folder.
				if(hasSnowColor)
				{
					sb.Append("Snow/");
				}
				else if(hasWaterColor)
				{
					sb.Append("Water/");
				}
			}
			else if (blendMode.Value_Int == 32)	// Skybox?
			{
				Debug.LogWarning("Unimplemented g_BlendMode \"32\" (SkyBoxes?)");
			}
			else if(blendMode.Value_Int == 36) // Blends shifting colors together, G. Rays?
			{
				Debug.LogWarning("Unimplemented g_BlendMode \"36\" (GodRays?)");
			}
			else if(blendMode.Value_Int == 4) // Ghost
			{
				sb.Append("Ghost/");
			}
			else if(blendMode.Value_Int != 0)
			{
				Debug.LogWarning($"Unknown g_BlendMode \"{blendMode.Value_Int}\" value in .MTD file");
			}
		}
		
		// PHONG LIGHTING
		sb.Append("Phn_");
		
		// ALBEDO MAP
		sb.Append(diffuse == null ? "___" : "Dif");
		
		// SPECULAR MAP - does not conform to known metallic standard
		sb.Append(specular == null ? "___" : "Spc");

		// NORMAL MAP
		sb.Append(normal == null ? "___" : "Bmp");
			
		// EMISSION MAP
		sb.Append("___");
		
		// LIGHT MAP
		sb.Append(light == null ? "___" : "Lit");
		
		// CELSHADED
		sb.Append("Csd");
		
		string shaderName = sb.ToString();
		
		// Backface culling
		if(cullBackfaces)
		{
			shaderName += "_Cul";
		}
		
		Material mat = new Material(Shader.Find(shaderName));
		// For water materials, only a bump map loaded from Resources is set, and the supplied
		// textures are ignored.
		if(hasWaterColor) // Custom Surface Effect?
		{
			mat.SetTexture("_BumpMap", (Texture2D) Resources.Load("Textures/smallWavesMap")); // normal
		}
		else
		{
			// Set Textures in the standard shader
			if(diffuse != null)
			{
				mat.SetTexture("_MainTex", diffuse);
			}

			if(normal != null)
			{
				mat.SetTexture("_BumpMap", normal);
			}

			// Some textures dont have detail normals for some reason and it crashes
			if (normalDetail != null)
			{
				mat.SetTexture("_BumpDetail", normalDetail);
				if(detailUV != null) // Custom value
				{
					// Expects the constant to have been read as float2; for any other stored type
					// Value_Float2 is null.
					var detailScale = new Vector2(detailUV.Value_Float2[0], detailUV.Value_Float2[1]);
					mat.SetVector("_BumpDetail_UVScale", detailScale);
				}
				if(bumpPower != null) // Custom value
				{
					// If the constant was stored as a type other than float, Value_Float keeps its
					// default of 0.
					mat.SetFloat("_BumpDetail_Power", bumpPower.Value_Float);
				}
			}
			else if(normal != null)
			{
				// Use the main normal map instead
				mat.SetTexture("_BumpDetail", normal);
				mat.SetVector("_BumpDetail_UVScale", Vector4.one);
				mat.SetFloat("_BumpDetail_Power", 1f);
			}

			if(specular != null)
			{
				mat.SetTexture("_SpecMap", specular);
				if(specPower != null) // Custom value
				{
					mat.SetFloat("_SpecPower", specPower.Value_Float);
				}
			}

			if(light != null)
			{
				mat.SetTexture("_LightMap", light);
			}
		}

		// snow and water both have not been seen together yet
		if(hasSnowColor && hasWaterColor)
		{
			Debug.LogWarning($"WaterFlag and SnowFlag in same material: {shaderName}");
		}
		
		return mat;
	}
}

/// <summary>
/// One constant or parameter. Only the Value_ field that matches ValueType is set; the array fields
/// stay null otherwise.
/// </summary>
public class Mtd_Parameter
{
	public Mtd_ParameterType ParameterType;

	public string Name;

	public Mtd_ParameterValueType ValueType;

	public bool Value_Bool;

	public int Value_Int;

	public float Value_Float;

	public float[] Value_Float2;

	public float[] Value_Float3;

	public float[] Value_Float4;
}
