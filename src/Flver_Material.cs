/*
 * Holds one 32-byte material record whose parameters live in the Flver's MaterialParameters. Each
 * texture getter and setter passes a fixed parameter name to GetTextureFilename or
 * SetTextureFilename. Those two find the parameter through Flver_MaterialParameter.GetByName.
 * Deserialize reads both names from offsets measured from rootPos. Serialize writes zero offsets
 * and a renumbered first parameter index, and Flver.Serialize then places the strings.
 */
using System.IO;

public class Flver_Material
{
    internal const string ParamName_Diffuse1 = "g_Diffuse"; // Diffuse 1
    internal const string ParamName_Diffuse2 = "g_Diffuse_2"; // Diffuse 2
    internal const string ParamName_DetailDiffuse = "g_DetailDiffuse"; // Diffuse Detail
    internal const string ParamName_Bump1 = "g_Bumpmap"; // Bumpmap 1
    internal const string ParamName_Bump2 = "g_Bumpmap_2"; // Bumpmap 2
    internal const string ParamName_DetailBump = "g_DetailBumpmap"; // Bumpmap Detail
    internal const string ParamName_Specular = "g_Specular"; // Specularmap
    internal const string ParamName_Lightmap = "g_Lightmap"; // Lightmap

	private int _unknown2;
	private int _unknown3;
	private int _unknown4;

	public string Name;
    public int Flags;
    public string MtdName;
    public uint ParameterCount;
    /// <summary>
    /// Together with ParameterCount, this selects the material's contiguous run in
    /// Flver.MaterialParameters; Serialize writes a running total in its place.
    /// </summary>
    public uint FirstParameterIndex; // Offset in materialparams array

	public Flver_Material()
	{
	}

	/// <summary>
	/// Used by Clone to carry over the three unparsed fields, which have no other setter.
	/// </summary>
	protected Flver_Material(int unknown2, int unknown3, int unknown4)
	{
		_unknown2 = unknown2;
		_unknown3 = unknown3;
		_unknown4 = unknown4;
	}

	/// <summary>
	/// Copies fields only; the clone keeps the same FirstParameterIndex and ParameterCount, so it
	/// resolves to the same parameter entries in whichever Flver it is used with.
	/// </summary>
	internal Flver_Material Clone()
	{
		Flver_Material result = new Flver_Material(_unknown2, _unknown3, _unknown4);
		result.Name = Name;
		result.Flags = Flags;
		result.MtdName = MtdName;
		result.ParameterCount = ParameterCount;
		result.FirstParameterIndex = FirstParameterIndex;
		return result;
	}

	// Get texture names from the matching material parameters
	public string GetDiffuse1TexName(Flver flver)
    {
        return GetTextureFilename(flver, ParamName_Diffuse1);
    }

    public string GetDiffuse2TexName(Flver flver)
    {
        return GetTextureFilename(flver, ParamName_Diffuse2);
    }

    public string GetDiffuseDetailTexName(Flver flver)
    {
        return GetTextureFilename(flver, ParamName_DetailDiffuse);
    }

    public string GetBumpmap1TexName(Flver flver)
    {
        return GetTextureFilename(flver, ParamName_Bump1);
    }

    public string GetBumpmap2TexName(Flver flver)
    {
        return GetTextureFilename(flver, ParamName_Bump2);
    }

    public string GetBumpmapDetailTexName(Flver flver)
    {
        return GetTextureFilename(flver, ParamName_DetailBump);
    }

    public string GetSpecularTexName(Flver flver)
    {
        return GetTextureFilename(flver, ParamName_Specular);
    }

    public string GetLightmapTexName(Flver flver)
    {
        return GetTextureFilename(flver, ParamName_Lightmap);
    }

	// This is used to set texnames directly on matparams
	public void SetDiffuse1TexName(Flver flver, string name)
    {
        SetTextureFilename(flver, ParamName_Diffuse1, name);
    }

    public void SetDiffuse2TexName(Flver flver, string name)
    {
        SetTextureFilename(flver, ParamName_Diffuse2, name);
    }

    public void SetDiffuseDetailTexName(Flver flver, string name)
    {
        SetTextureFilename(flver, ParamName_DetailDiffuse, name);
    }

    public void SetBumpmap1TexName(Flver flver, string name)
    {
        SetTextureFilename(flver, ParamName_Bump1, name);
    }

    public void SetBumpmap2TexName(Flver flver, string name)
    {
        SetTextureFilename(flver, ParamName_Bump2, name);
    }

    public void SetBumpmapDetailTexName(Flver flver, string name)
    {
        SetTextureFilename(flver, ParamName_DetailBump, name);
    }

    public void SetSpecularTexName(Flver flver, string name)
    {
        SetTextureFilename(flver, ParamName_Specular, name);
    }

    public void SetLightmapTexName(Flver flver, string name)
    {
        SetTextureFilename(flver, ParamName_Lightmap, name);
    }

    /// <summary>
    /// Returns null when the material has no such parameter and an empty string when the value is
    /// null or empty. Otherwise it returns the file name without directory or extension; for
    /// example, "textures/wall_01.tga" gives "wall_01".
    /// </summary>
    public string GetTextureFilename(Flver flver, string paramName)
    {
        Flver_MaterialParameter param = Flver_MaterialParameter.GetByName(flver, this, paramName);
        if (param == null)
        {
            return null;
        }

        if (string.IsNullOrEmpty(param.Value))
        {
            return string.Empty;
        }

        return Path.GetFileNameWithoutExtension(param.Value);
    }

    /// <summary>
    /// Does nothing when the parameter is missing; the name is stored as given, so unlike the
    /// getter, no extension is removed or added.
    /// </summary>
    public void SetTextureFilename(Flver flver, string paramName, string filename)
    {
        Flver_MaterialParameter param = Flver_MaterialParameter.GetByName(flver, this, paramName);
        if (param != null)
        {
            param.Value = filename;
        }
    }

	internal void Deserialize(BinaryReader reader, long rootPos)
	{
		// Both names are read through offsets from rootPos, as Flver.Deserialize passes them for
		// each material.
		Name = reader.ReadWStrFromAddress(rootPos);
		MtdName = reader.ReadWStrFromAddress(rootPos);
		ParameterCount = reader.ReadUInt32();
		FirstParameterIndex = reader.ReadUInt32();
		Flags = reader.ReadInt32();
		_unknown2 = reader.ReadInt32();
		_unknown3 = reader.ReadInt32();
		_unknown4 = reader.ReadInt32();
	}

	internal void Serialize(BinaryWriter writer, ref uint runningMatParamCount)
	{
		// Write data offsets as 0 since they'll be backfilled later
		writer.Write(0);
		writer.Write(0);

		// Write parameter count and advance runningMatParamCount
		writer.Write(ParameterCount);
		// Written in place of the loaded FirstParameterIndex. With parameter counts 3 and 5, the
		// materials get 0 and 3 and the running value ends at 8, so the parameters must be written
		// in the same material order.
		writer.Write(runningMatParamCount);
		runningMatParamCount += ParameterCount;

		// Write unknowns
		writer.Write(Flags);
		writer.Write(_unknown2);
		writer.Write(_unknown3);
		writer.Write(_unknown4);
	}
}
