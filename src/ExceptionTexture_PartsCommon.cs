/*
 * Collects the shared body and ghost texture containers under the "parts" lookup base, choosing
 * them by bits of a flags value. GetTextures loads each chosen container and applies the aliases
 * it has names for. It returns one entry per container, in the order Body, Body_M, Ghost.
 * ExtractToDir writes the same selection, each with its alias data, to a directory.
 */
using System.Collections.Generic;
using System.IO;
using DSMapLoader;

public class ExceptionTexture_PartsCommon : ExceptionTexture
{
	/// <summary>
	/// Bit flags that can be combined; a zero value selects no file, so GetTextures returns an
	/// empty list and ExtractToDir writes nothing.
	/// </summary>
	ExceptionTexture_PartsCommon_File _files;

	internal ExceptionTexture_PartsCommon(ExceptionTexture_PartsCommon_File files)
	{
		this._files = files;
	}

	internal override List<ExceptionTextureEntry> GetTextures()
	{
		var result = new List<ExceptionTextureEntry>();

		int rootArchiveIndex;
		string partsBase = FileLookup.Lookup("parts", out rootArchiveIndex);
		// Fetched once and walked again for every selected container.
		IEnumerable<AliasInfo> aliases = GetTextureAliases();

		if((_files & ExceptionTexture_PartsCommon_File.Body) != 0)
		{
			Tpf texTpf = UnitySingleton<Workspace>.Instance.RootArchives[rootArchiveIndex].GetFile<Tpf>(partsBase + "Common_Body.tpf");
			foreach(AliasInfo alias in aliases)
			{
				if(texTpf.HasTexture(alias.OriginalName)) { texTpf.SetTextureAlias(alias.OriginalName, alias.AliasName); }
			}
			result.Add(new ExceptionTextureEntry { MyTpf = texTpf });
		}

		if((_files & ExceptionTexture_PartsCommon_File.Body_M) != 0)
		{
			Tpf texTpf = UnitySingleton<Workspace>.Instance.RootArchives[rootArchiveIndex].GetFile<Tpf>(partsBase + "Common_Body_M.tpf");
			foreach(AliasInfo alias in aliases)
			{
				if(texTpf.HasTexture(alias.OriginalName)) { texTpf.SetTextureAlias(alias.OriginalName, alias.AliasName); }
			}
			result.Add(new ExceptionTextureEntry { MyTpf = texTpf });
		}

		if((_files & ExceptionTexture_PartsCommon_File.Ghost) != 0)
		{
			Tpf texTpf = UnitySingleton<Workspace>.Instance.RootArchives[rootArchiveIndex].GetFile<Tpf>(partsBase + "Common_Ghost.tpf");
			foreach(AliasInfo alias in aliases)
			{
				if(texTpf.HasTexture(alias.OriginalName)) { texTpf.SetTextureAlias(alias.OriginalName, alias.AliasName); }
			}
			result.Add(new ExceptionTextureEntry { MyTpf = texTpf });
		}

		return result;
	}

	internal override void ExtractToDir(string dir)
	{
		int rootArchiveIndex;
		string partsBase = FileLookup.Lookup("parts", out rootArchiveIndex);

		// Each set bit leads to one extraction call, in the same order as GetTextures.
		if((_files & ExceptionTexture_PartsCommon_File.Body) != 0)
		{
			ExtractTpfAndAliases("Common_Body.tpf", dir, rootArchiveIndex, partsBase);
		}

		if((_files & ExceptionTexture_PartsCommon_File.Body_M) != 0)
		{
			ExtractTpfAndAliases("Common_Body_M.tpf", dir, rootArchiveIndex, partsBase);
		}

		if((_files & ExceptionTexture_PartsCommon_File.Ghost) != 0)
		{
			ExtractTpfAndAliases("Common_Ghost.tpf", dir, rootArchiveIndex, partsBase);
		}
	}

	/// <summary>
	/// The alias data and the container are written under the same file name in dir, and the
	/// container is read from the root archive found by the caller's lookup.
	/// </summary>
	private void ExtractTpfAndAliases(string tpfname, string dir, int partsRootArchive, string partsBase)
	{
		Tpf tpf = UnitySingleton<Workspace>.Instance.RootArchives[partsRootArchive].GetFile<Tpf>(partsBase + tpfname);
		ExtractAliases(tpf, tpfname, dir);
		tpf.Serialize(Path.Combine(dir, tpfname));
	}
}
