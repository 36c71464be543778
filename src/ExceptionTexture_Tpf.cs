/*
 * Works like the other exception textures, but over a caller-given list of container files under a
 * caller-chosen lookup base. GetTextures returns one aliased entry per file name, in the order
 * given. ExtractToDir writes each file along with its alias data.
 */
using System.Collections.Generic;
using System.IO;
using DSMapLoader;

public class ExceptionTexture_Tpf : ExceptionTexture
{
	readonly string _lookupConst;
	readonly string[] _filenames;

	/// <summary>
	/// With no file names, both methods do nothing beyond the lookup and GetTextures returns an
	/// empty list.
	/// </summary>
	internal ExceptionTexture_Tpf(string lookupConst, params string[] filenames)
	{
		this._lookupConst = lookupConst;
		this._filenames = filenames;
	}

	internal override List<ExceptionTextureEntry> GetTextures()
	{
		var result = new List<ExceptionTextureEntry>();

		int rootArchiveIndex;
		string partsBase = FileLookup.Lookup(_lookupConst, out rootArchiveIndex);
		IEnumerable<AliasInfo> aliases = GetTextureAliases();

		for(int i = 0; i < _filenames.Length; i++)
		{
			string filename = _filenames[i];

			Tpf texTpf = UnitySingleton<Workspace>.Instance.RootArchives[rootArchiveIndex].GetFile<Tpf>(partsBase + filename);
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
		string partsBase = FileLookup.Lookup(_lookupConst, out rootArchiveIndex);

		for(int i = 0; i < _filenames.Length; i++)
		{
			string filename = _filenames[i];

			var tpf = UnitySingleton<Workspace>.Instance.RootArchives[rootArchiveIndex].GetFile<Tpf>(partsBase + filename);
			string aliasBase = filename;
			// The check ignores case; for example, "foo.tpf.DCX" gives the alias base "foo.tpf",
			// while the container is still written as "foo.tpf.DCX".
			if(aliasBase.ToLower().EndsWith(".dcx"))
			{
				aliasBase = Path.GetFileNameWithoutExtension(aliasBase); // trim .dcx ending for alias file
			}
			ExtractAliases(tpf, aliasBase, dir);
			tpf.Serialize(Path.Combine(dir, filename));
		}
	}
}
