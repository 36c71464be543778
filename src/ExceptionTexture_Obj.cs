/*
 * Loads the texture container kept inside one object's archive and applies any aliases whose
 * original names it holds. GetTextures returns that container as a single entry, and ExtractToDir
 * writes it to a directory together with its alias data. Both methods find the archive the same
 * way: the "obj" lookup base plus the object id, then entry 100.
 */
using System.Collections.Generic;
using System.IO;
using DSMapLoader;

public class ExceptionTexture_Obj : ExceptionTexture
{
	readonly string _objId;

	internal ExceptionTexture_Obj(string objId)
	{
		this._objId = objId;
	}

	internal override List<ExceptionTextureEntry> GetTextures()
	{
		var result = new List<ExceptionTextureEntry>();

		int rootArchiveIndex;
		string objBase = FileLookup.Lookup("obj", out rootArchiveIndex);
		Bnd objBnd = UnitySingleton<Workspace>.Instance.RootArchives[rootArchiveIndex].GetFile<Bnd>(objBase + _objId + ".objbnd");

		// Entry 100 of the object archive holds the textures, the same entry ExtractToDir reads.
		Tpf texTpf = objBnd.GetFile<Tpf>(100);
		IEnumerable<AliasInfo> aliases = GetTextureAliases();
		foreach(AliasInfo alias in aliases)
		{
			// An alias is applied only when the container has a texture with that original name;
			// other aliases are skipped.
			if(texTpf.HasTexture(alias.OriginalName)) { texTpf.SetTextureAlias(alias.OriginalName, alias.AliasName); }
		}
		result.Add(new ExceptionTextureEntry { MyTpf = texTpf });

		return result;
	}

	internal override void ExtractToDir(string dir)
	{
		int rootArchiveIndex;
		string objBase = FileLookup.Lookup("obj", out rootArchiveIndex);
		Bnd objBnd = UnitySingleton<Workspace>.Instance.RootArchives[rootArchiveIndex].GetFile<Bnd>(objBase + _objId + ".objbnd");

		var texTpf = objBnd.GetFile<Tpf>(100);
		string texName = _objId + ".tpf";
		ExtractAliases(texTpf, texName, dir);
		texTpf.Serialize(Path.Combine(dir, texName));
	}
}
