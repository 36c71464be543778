/*
 * Assembles the meshes, textures, skeletons and animations for characters, objects, map sections
 * and parts. The DS methods read from the root archives, and the User methods read from files
 * registered by name. Archive-backed loaders resolve a base path and root-archive index through
 * FileLookup, open a container from UnitySingleton<Workspace>.Instance.RootArchives and pull fixed
 * entry IDs out of it. Each DS loader then runs a matching hydrate step. That step asks a
 * hard-coded per-ID table for extra texture sources and appends what they yield to the result's
 * external texture lists. Callers reach all of this through the lazily created Instance.
 */
using System;
using System.Collections.Generic;
using DSMapLoader;

public class DSFiles
{
	private static DSFiles _instance;

	private static Dictionary<string, int> cr;

	/// <summary>
	/// Creates the single instance on first access. The protected constructor keeps outside code on
	/// this path.
	/// </summary>
	internal static DSFiles Instance
	{
		get
		{
			if (DSFiles._instance != null)
			{
				return DSFiles._instance;
			}
			DSFiles._instance = new DSFiles();
			return DSFiles._instance;
		}
	}

	protected DSFiles()
	{
	}

	/// <summary>
	/// Builds a character from its .chrbnd, plus the optional .anibnd and the paired .chrtpfbdt.
	/// The path pieces come from GetChrDSPaths, so all four locations are resolved afresh on each
	/// call. The .chrbnd result is used without a null check, so the character file has to exist.
	/// </summary>
	internal ChrFiles GetChrDS(string chrId)
	{
		ChrPaths chrDSPaths = this.GetChrDSPaths();
		Bnd file = UnitySingleton<Workspace>.Instance.RootArchives[chrDSPaths.Chr.RootArchive].GetFile<Bnd>(string.Concat(chrDSPaths.Chr.BasePath, chrId, ".chrbnd"));
		Bnd bnd = UnitySingleton<Workspace>.Instance.RootArchives[chrDSPaths.Ani.RootArchive].GetFile<Bnd>(string.Concat(chrDSPaths.Ani.BasePath, chrId, ".anibnd"));
		ChrFiles chrFile = new ChrFiles();
		// Inside the .chrbnd, entry 200 is read as the mesh and entry 100 as the core texture
		// pack.
		chrFile.Mesh = file.GetFile<Flver>(200);
		chrFile.CoreTpf = file.GetFile<Tpf>(100);
		// Entry 800 is a header whose data lives in a separate .chrtpfbdt file. It is only usable
		// after PairWithBinary links the two, which is why it is stored only after pairing.
		Bhd bhdFile = file.GetFile<Bhd>(800);
		if (bhdFile != null)
		{
			bhdFile.PairWithBinary(UnitySingleton<Workspace>.Instance.RootArchives[chrDSPaths.Tpf.RootArchive].GetEntry(string.Concat(chrDSPaths.Tpf.BasePath, chrId, ".chrtpfbdt")));
			chrFile.CoreTpfbhd = bhdFile;
		}
		// Without an .anibnd the character still loads, but with no skeleton and no animations.
		if (bnd != null)
		{
			chrFile.Skeleton = bnd.GetFile<Hkx>(1000000);
			Tae taeFile = bnd.GetFile<Tae>(3000000);
			// When a Tae entry exists, only the animation IDs it lists are looked up. IDs with no
			// Hkx entry are skipped.
			if (taeFile != null)
			{
				foreach (KeyValuePair<int, string> animIds2Filename in taeFile.AnimIds2Filenames)
				{
					int key = animIds2Filename.Key;
					Hkx hkx = bnd.GetFile<Hkx>(key);
					if (hkx == null)
					{
						continue;
					}
					chrFile.Anims[key] = hkx;
				}
			}
			else if (chrFile.Skeleton != null)
			{
				// With no Tae, every remaining entry is tried as an animation, but only if a
				// skeleton was found. The five IDs below are skipped so the skeleton and other
				// non-animation entries are not stored as clips.
				foreach (Bnd_EntryBase entry in bnd.Entries)
				{
					if (entry.Id == 4000000 || entry.Id == 5000000 || entry.Id == 6000000 || entry.Id == 1000000 || entry.Id == 3000000)
					{
						continue;
					}
					Hkx entryHkx = bnd.GetFile<Hkx>(entry.Id);
					if (entryHkx == null)
					{
						continue;
					}
					chrFile.Anims[entry.Id] = entryHkx;
				}
			}
		}
		// Runs last, so the shared and sibling texture packs are added after the character's own
		// textures.
		this.HydrateChrExceptionTextures(chrFile, chrId);
		return chrFile;
	}

	/// <summary>
	/// Adds the two common parts packs, Common_Body and Common_Ghost, on every call. It then adds
	/// every texture source from the exception table.
	/// </summary>
	private void HydrateChrExceptionTextures(ChrFiles chrFiles, string chrId)
	{
		ChrPaths chrDSPaths = this.GetChrDSPaths();
		chrFiles.ExtTpfs.Add(UnitySingleton<Workspace>.Instance.RootArchives[chrDSPaths.Parts.RootArchive].GetFile<Tpf>(string.Concat(chrDSPaths.Parts.BasePath, "Common_Body.tpf")));
		chrFiles.ExtTpfs.Add(UnitySingleton<Workspace>.Instance.RootArchives[chrDSPaths.Parts.RootArchive].GetFile<Tpf>(string.Concat(chrDSPaths.Parts.BasePath, "Common_Ghost.tpf")));
		List<ExceptionTexture> chrExceptionData = this.GetChrExceptionData(chrId);
		for (int i = 0; i < chrExceptionData.Count; i++)
		{
			ExceptionTexture item = chrExceptionData[i];
			List<ExceptionTextureEntry> textures = item.GetTextures();
			for (int j = 0; j < textures.Count; j++)
			{
				ExceptionTextureEntry textureEntry = textures[j];
				// An entry with a Tpf contributes only that and its Bhd is ignored. An entry with
				// neither is dropped.
				if (textureEntry.MyTpf != null)
				{
					chrFiles.ExtTpfs.Add(textureEntry.MyTpf);
				}
				else if (textureEntry.MyBhd != null)
				{
					chrFiles.ExtTpfbhds.Add(textureEntry.MyBhd);
				}
			}
		}
	}

	/// <summary>
	/// Lists texture sources from the nine sibling IDs that share the first four characters. For
	/// example, "c2811" gives prefix "c281" and digit 1, so c2810 and c2812 through c2819 are
	/// added. chrId needs at least five characters with a digit in the fifth, or Substring or
	/// int.Parse throws.
	/// </summary>
	internal List<ExceptionTexture> GetChrExceptionData(string chrId)
	{
		List<ExceptionTexture> exceptionTextures = new List<ExceptionTexture>();
		string prefix = chrId.Substring(0, 4);
		int digit = int.Parse(chrId.Substring(4, 1));
		for (int i = 0; i <= 9; i++)
		{
			if (i != digit)
			{
				exceptionTextures.Add(new ExceptionTexture_Chr(string.Concat(prefix, i)));
			}
		}
		// These IDs get extra sources on top of the siblings. They are an effect bundle, another
		// character, or map and object textures.
		if (chrId == "c2811")
		{
			exceptionTextures.Add(new ExceptionTexture_Bnd("ffxbnd", "FRPG_SfxBnd_m14.ffxbnd", new int[] { 100002, 100003, 100004 }));
		}
		else if (chrId == "c2830")
		{
			exceptionTextures.Add(new ExceptionTexture_Chr("c2509"));
		}
		else if (chrId == "c2840")
		{
			exceptionTextures.Add(new ExceptionTexture_Chr("c2509"));
		}
		else if (chrId == "c2860")
		{
			exceptionTextures.Add(new ExceptionTexture_Map("m15_0003", new string[] { "\\o5010.tpf", "\\o5010_n.tpf" }));
			exceptionTextures.Add(new ExceptionTexture_Obj("o5560"));
		}
		else if (chrId == "c2910")
		{
			exceptionTextures.Add(new ExceptionTexture_Chr("c2909"));
		}
		else if (chrId == "c2940")
		{
			exceptionTextures.Add(new ExceptionTexture_Chr("c2909"));
		}
		return exceptionTextures;
	}

	/// <summary>
	/// Each call asks FileLookup again for four keys and returns a new ChrPaths. Chr and Ani are
	/// both resolved from the "chr" key.
	/// </summary>
	internal ChrPaths GetChrDSPaths()
	{
		ChrPaths chrPath = new ChrPaths();
		int chrArchive = 0;
		string chrBasePath = FileLookup.Lookup("chr", out chrArchive);
		chrPath.Chr = new ChrPath()
		{
			BasePath = chrBasePath,
			RootArchive = chrArchive
		};
		int partsArchive = 0;
		string partsBasePath = FileLookup.Lookup("parts", out partsArchive);
		chrPath.Parts = new ChrPath()
		{
			BasePath = partsBasePath,
			RootArchive = partsArchive
		};
		int tpfArchive = 0;
		string tpfBasePath = FileLookup.Lookup("chrtpf", out tpfArchive);
		chrPath.Tpf = new ChrPath()
		{
			BasePath = tpfBasePath,
			RootArchive = tpfArchive
		};
		int aniArchive = 0;
		string aniBasePath = FileLookup.Lookup("chr", out aniArchive);
		chrPath.Ani = new ChrPath()
		{
			BasePath = aniBasePath,
			RootArchive = aniArchive
		};
		return chrPath;
	}

	/// <summary>
	/// Loads a user-registered character from loose files. The mesh and skeleton paths are read
	/// without checks, so they must be set. The core texture pack and the core header/data pair are
	/// optional.
	/// </summary>
	internal ChrFiles GetChrUser(string customName)
	{
		ChrFiles chrFile = new ChrFiles();
		UserChrPaths userChrPath = UnitySingleton<UserDataService>.Instance.GetUserChrPaths(customName);
		chrFile.Mesh = Flver.FromFile(userChrPath.MeshPath);
		if (!string.IsNullOrEmpty(userChrPath.CoreTpfPath))
		{
			chrFile.CoreTpf = Tpf.FromFile(userChrPath.CoreTpfPath);
		}
		// A header is only useful with its data file, so both paths must be non-empty before
		// either is loaded.
		if (!string.IsNullOrEmpty(userChrPath.CoreTpfbhdPath) && !string.IsNullOrEmpty(userChrPath.CoreTpfbdtPath))
		{
			Bhd bhd = Bhd.FromFile(userChrPath.CoreTpfbhdPath);
			Bhd5_FileStreamEntry bhd5FileStreamEntry = new Bhd5_FileStreamEntry()
			{
				SourceDataFile = userChrPath.CoreTpfbdtPath
			};
			bhd.PairWithBinary(bhd5FileStreamEntry);
			chrFile.CoreTpfbhd = bhd;
		}
		for (int i = 0; i < userChrPath.ExtTpfPaths.Count; i++)
		{
			chrFile.ExtTpfs.Add(Tpf.FromFile(userChrPath.ExtTpfPaths[i]));
		}
		// Header and data paths are matched by index, so ExtTpfbdtPaths needs an entry for each
		// index of ExtTpfbhdPaths.
		for (int j = 0; j < userChrPath.ExtTpfbhdPaths.Count; j++)
		{
			Bhd extBhd = Bhd.FromFile(userChrPath.ExtTpfbhdPaths[j]);
			Bhd5_FileStreamEntry extEntry = new Bhd5_FileStreamEntry()
			{
				SourceDataFile = userChrPath.ExtTpfbdtPaths[j]
			};
			extBhd.PairWithBinary(extEntry);
			chrFile.ExtTpfbhds.Add(extBhd);
		}
		chrFile.Skeleton = Hkx.FromFile(userChrPath.SkeletonPath);
		// Each animation keeps the key it was registered under. Files that fail to load as Hkx
		// (null) are skipped.
		foreach (KeyValuePair<int, string> animPath in userChrPath.AnimPaths)
		{
			int key = animPath.Key;
			Hkx hkx = Hkx.FromFile(animPath.Value);
			if (hkx == null)
			{
				continue;
			}
			chrFile.Anims[key] = hkx;
		}
		return chrFile;
	}

	/// <summary>
	/// Reads an .objbnd for the mesh (entry 200) and textures (entry 100). The mesh is then passed
	/// to the exception lookup, which can draw textures based on it.
	/// </summary>
	internal ObjFiles GetObjDS(string objId)
	{
		int objArchive = 0;
		string objBasePath = FileLookup.Lookup("obj", out objArchive);
		Bnd file = UnitySingleton<Workspace>.Instance.RootArchives[objArchive].GetFile<Bnd>(string.Concat(objBasePath, objId, ".objbnd"));
		ObjFiles objFile = new ObjFiles();
		objFile.Mesh = file.GetFile<Flver>(200);
		objFile.Textures = file.GetFile<Tpf>(100);
		this.HydrateObjExceptionTextures(objFile, objId, objFile.Mesh);
		return objFile;
	}

	/// <summary>
	/// Follows the same rule as the character version: a Tpf takes precedence over a Bhd for each
	/// entry. There are no always-added common packs here.
	/// </summary>
	private void HydrateObjExceptionTextures(ObjFiles objFiles, string objId, Flver flver)
	{
		List<ExceptionTexture> objExceptionData = this.GetObjExceptionData(objId, flver);
		for (int i = 0; i < objExceptionData.Count; i++)
		{
			ExceptionTexture item = objExceptionData[i];
			List<ExceptionTextureEntry> textures = item.GetTextures();
			for (int j = 0; j < textures.Count; j++)
			{
				ExceptionTextureEntry textureEntry = textures[j];
				if (textureEntry.MyTpf != null)
				{
					objFiles.ExtTpfs.Add(textureEntry.MyTpf);
				}
				else if (textureEntry.MyBhd != null)
				{
					objFiles.ExtTpfbhds.Add(textureEntry.MyBhd);
				}
			}
		}
	}

	/// <summary>
	/// Every object first gets one area-wide source chosen by its numeric range. Specific IDs then
	/// add more sources after it, in the order listed.
	/// </summary>
	internal List<ExceptionTexture> GetObjExceptionData(string objId, Flver flver)
	{
		List<ExceptionTexture> exceptionTextures = new List<ExceptionTexture>();
		// The first character is dropped and the rest is parsed. For example, "o1357" gives 1357,
		// which is below 1500 and so maps to "m10". Numbers of 10000 and up match no range and add
		// nothing here.
		int num = int.Parse(objId.Substring(1, objId.Length - 1));
		if (num < 1500)
		{
			exceptionTextures.Add(new ExceptionTexture_BasicObj(flver, "m10"));
		}
		else if (num < 2000)
		{
			exceptionTextures.Add(new ExceptionTexture_BasicObj(flver, "m11"));
		}
		else if (num < 3000)
		{
			exceptionTextures.Add(new ExceptionTexture_BasicObj(flver, "m12"));
		}
		else if (num < 4000)
		{
			exceptionTextures.Add(new ExceptionTexture_BasicObj(flver, "m13"));
		}
		else if (num < 5000)
		{
			exceptionTextures.Add(new ExceptionTexture_BasicObj(flver, "m14"));
		}
		else if (num < 6000)
		{
			exceptionTextures.Add(new ExceptionTexture_BasicObj(flver, "m15"));
		}
		else if (num < 7000)
		{
			exceptionTextures.Add(new ExceptionTexture_BasicObj(flver, "m16"));
		}
		else if (num < 8000)
		{
			exceptionTextures.Add(new ExceptionTexture_BasicObj(flver, "m17"));
		}
		else if (num < 9000)
		{
			exceptionTextures.Add(new ExceptionTexture_BasicObj(flver, "m18"));
		}
		else if (num < 10000)
		{
			exceptionTextures.Add(new ExceptionTexture_BasicObj(flver, "m10"));
		}
		// These checks compare the full ID string, so they match independently of the range chosen
		// above.
		string id = objId;
		if (id != null)
		{
			if (id == "o0100")
			{
				// Registers an alternate texture name on this source, so a lookup for one spelling
				// can find the other.
				ExceptionTexture_Ffx exceptionTextureFfx = new ExceptionTexture_Ffx("CommonEffects", 100078);
				exceptionTextureFfx.AddTextureAlias("s03000_n", "s3000_n");
				exceptionTextures.Add(exceptionTextureFfx);
			}
			else if (id == "o1055" || id == "o1056" || id == "o1057" || id == "o1058" || id == "o1154" || id == "o1155" || id == "o1156")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m10"));
			}
			else if (id == "o1314" || id == "o1330")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m10"));
			}
			else if (id == "o1357")
			{
				exceptionTextures.Add(new ExceptionTexture_Obj("o1358"));
			}
			else if (id == "o1495" || id == "o1496" || id == "o1497")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m10"));
			}
			else if (id == "o1521")
			{
				exceptionTextures.Add(new ExceptionTexture_Obj("o1500"));
			}
			else if (id == "o1960" || id == "o1965" || id == "o1966" || id == "o1967")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m11"));
			}
			else if (id == "o2200" || id == "o2202" || id == "o2203")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m12"));
			}
			else if (id == "o2251")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m10_0003", new string[] { "\\m10_smith_tools_03.tpf", "\\m10_smith_tools_03_n.tpf" }));
			}
			else if (id == "o2760")
			{
				exceptionTextures.Add(new ExceptionTexture_Obj("o0200"));
			}
			else if (id == "o2785")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m12_0002", new string[] { "m12_dlc_obj_chain_s.tpf" }));
			}
			else if (id == "o3020" || id == "o3021" || id == "o3060" || id == "o3100" || id == "o3101" || id == "o3102" || id == "o3312")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m13"));
			}
			else if (id == "o3321")
			{
				exceptionTextures.Add(new ExceptionTexture_Obj("o3320"));
			}
			else if (id == "o3450" || id == "o3451" || id == "o3650" || id == "o3651" || id == "o3652" || id == "o3653" || id == "o3654" || id == "o3660" || id == "o3661" || id == "o3880" || id == "o3881")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m13"));
			}
			else if (id == "o3910")
			{
				exceptionTextures.Add(new ExceptionTexture_Chr("c3290"));
			}
			else if (id == "o4460" || id == "o4461")
			{
				exceptionTextures.Add(new ExceptionTexture_Tpf("parts", new string[] { "Common_Body.tpf" }));
			}
			else if (id == "o5590")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m15"));
			}
			else if (id == "o5612")
			{
				exceptionTextures.Add(new ExceptionTexture_Obj("o5750"));
			}
			else if (id == "o5990")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m15"));
			}
			else if (id == "o6450" || id == "o6451" || id == "o6452" || id == "o6455" || id == "o6456" || id == "o6457")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m16"));
			}
			else if (id == "o7680")
			{
				ExceptionTexture_Map exceptionTextureMap = new ExceptionTexture_Map("m17_0000", new string[] { "\\m17_00_bookend_00.tpf" });
				exceptionTextureMap.AddTextureAlias("m17_00_bookend_00", "m17_00_bookends_00");
				exceptionTextures.Add(exceptionTextureMap);
			}
			else if (id == "o7690")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m17"));
			}
			else if (id == "o8150")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m18"));
			}
			else if (id == "o8420" || id == "o8421" || id == "o8422" || id == "o8425")
			{
				exceptionTextures.Add(new ExceptionTexture_Map("m18"));
			}
			else if (id == "o9100")
			{
			}
			else if (id == "o9991" || id == "o9992")
			{
				exceptionTextures.Add(new ExceptionTexture_Obj("o9990"));
			}
			else if (id == "o9993")
			{
				exceptionTextures.Add(new ExceptionTexture_Tpf("parts", new string[] { "Common_Body.tpf" }));
				exceptionTextures.Add(new ExceptionTexture_Chr("c2711"));
				exceptionTextures.Add(new ExceptionTexture_Bnd("parts", "AM_F_9480_L.partsbnd", new int[] { 100 }));
				exceptionTextures.Add(new ExceptionTexture_Bnd("parts", "BD_F_9480_L.partsbnd", new int[] { 100 }));
				exceptionTextures.Add(new ExceptionTexture_Bnd("parts", "HD_F_9480_L.partsbnd", new int[] { 100 }));
				exceptionTextures.Add(new ExceptionTexture_Bnd("parts", "LG_F_9480_L.partsbnd", new int[] { 100 }));
			}
			else if (id == "o9994")
			{
				exceptionTextures.Add(new ExceptionTexture_Tpf("parts", new string[] { "AM_A_9570.partsbnd", "BD_A_9570.partsbnd", "HD_A_9570.partsbnd" }));
			}
		}
		return exceptionTextures;
	}

	/// <summary>
	/// The mesh path is read without a check. The texture path is optional, and every external
	/// texture path is loaded in list order.
	/// </summary>
	internal ObjFiles GetObjUser(string customName)
	{
		ObjFiles objFile = new ObjFiles();
		UserObjPaths userObjPath = UnitySingleton<UserDataService>.Instance.GetUserObjPaths(customName);
		objFile.Mesh = Flver.FromFile(userObjPath.MeshPath);
		if (!string.IsNullOrEmpty(userObjPath.TexturesPath))
		{
			objFile.Textures = Tpf.FromFile(userObjPath.TexturesPath);
		}
		for (int i = 0; i < userObjPath.ExtTpfPaths.Count; i++)
		{
			string item = userObjPath.ExtTpfPaths[i];
			objFile.ExtTpfs.Add(Tpf.FromFile(item));
		}
		return objFile;
	}

	/// <summary>
	/// Loads a map's layout, then one mesh per distinct piece model, a generic texture pack and
	/// four header/data texture pairs for the area. The layout, and each texture header fetched in
	/// the loop, is used without a null check, so these files have to exist.
	/// </summary>
	internal MapFiles GetMapDS(string mapId)
	{
		// For example, "m10_01_00_00" gives areaId "m10" and areaNumber 10. Texture paths are then
		// built under tpfBasePath plus "m10/".
		string areaId = mapId.Substring(0, 3);
		int areaNumber = int.Parse(areaId.Substring(1, 2));
		int msbArchive = 0;
		string msbBasePath = FileLookup.Lookup("msb", out msbArchive);
		int flverArchive = 0;
		string flverBasePath = FileLookup.Lookup("mapflver", out flverArchive);
		int tpfArchive = 0;
		string tpfBasePath = FileLookup.Lookup("maptpf", out tpfArchive);
		string areaTpfPath = string.Concat(tpfBasePath, areaId, "/");
		MapFiles mapFile = new MapFiles();
		mapFile.Layout = UnitySingleton<Workspace>.Instance.RootArchives[msbArchive].GetFile<Msb>(string.Format("{0}{1}.msb", msbBasePath, mapId));
		for (int i = 0; i < mapFile.Layout.Parts.Length; i++)
		{
			Msb_Parts parts = mapFile.Layout.Parts[i];
			// Only parts of type 0 contribute meshes. ModelIndex points into the layout's Models
			// array.
			if (parts.Type == 0)
			{
				Msb_Model model = mapFile.Layout.Models[parts.ModelIndex];
				// For example, map "m10_01_00_00" and model "m1000" give the path flverBase +
				// "m10_01_00_00/m1000A10.flver".
				string flverPath = string.Format("{0}{1}/{2}A{3}.flver", new object[] { flverBasePath, mapId, model.Name, areaNumber });
				// Keyed by model name, so a model placed many times is loaded only once.
				if (!mapFile.PieceMeshes.ContainsKey(model.Name))
				{
					mapFile.PieceMeshes.Add(model.Name, UnitySingleton<Workspace>.Instance.RootArchives[flverArchive].GetFile<Flver>(flverPath));
				}
			}
		}
		mapFile.GenericTextures = UnitySingleton<Workspace>.Instance.RootArchives[tpfArchive].GetFile<Tpf>(string.Concat(areaTpfPath, areaId, "_9999.tpf"));
		// j runs from 0 to 3, giving packs _0000 to _0003. Each header is paired with its .tpfbdt
		// before it is added.
		for (int j = 0; j < 4; j++)
		{
			string texturePackPath = string.Concat(areaTpfPath, areaId, "_000", j);
			Bhd file = UnitySingleton<Workspace>.Instance.RootArchives[tpfArchive].GetFile<Bhd>(string.Concat(texturePackPath, ".tpfbhd"));
			Bhd5_FileStreamEntry entry = UnitySingleton<Workspace>.Instance.RootArchives[tpfArchive].GetEntry(string.Concat(texturePackPath, ".tpfbdt"));
			file.PairWithBinary(entry);
			mapFile.SpecificTextures.Add(file);
		}
		this.HydrateMapExceptionTextures(mapFile, mapId);
		return mapFile;
	}

	private void HydrateMapExceptionTextures(MapFiles mapFiles, string mapId)
	{
		List<ExceptionTexture> mapExceptionData = this.GetMapExceptionData(mapId);
		for (int i = 0; i < mapExceptionData.Count; i++)
		{
			ExceptionTexture item = mapExceptionData[i];
			List<ExceptionTextureEntry> textures = item.GetTextures();
			for (int j = 0; j < textures.Count; j++)
			{
				ExceptionTextureEntry textureEntry = textures[j];
				if (textureEntry.MyTpf != null)
				{
					mapFiles.ExtTpfs.Add(textureEntry.MyTpf);
				}
				else if (textureEntry.MyBhd != null)
				{
					mapFiles.ExtTpfbhds.Add(textureEntry.MyBhd);
				}
			}
		}
	}

	/// <summary>
	/// Only the seven map IDs named here get extra sources, and any other ID returns an empty list.
	/// A source with a file list can pull individual packs from another area's texture set.
	/// </summary>
	internal List<ExceptionTexture> GetMapExceptionData(string mapId)
	{
		List<ExceptionTexture> exceptionTextures = new List<ExceptionTexture>();
		if (mapId == "m10_01_00_00")
		{
			exceptionTextures.Add(new ExceptionTexture_Map("m12_0002", new string[] { "m12_lit_B0m1500.tpf" }));
			exceptionTextures.Add(new ExceptionTexture_Map("m15_0003", new string[] { "\\m15_tree_04.tpf" }));
			exceptionTextures.Add(new ExceptionTexture_Map("m12"));
		}
		else if (mapId == "m12_00_00_00")
		{
			exceptionTextures.Add(new ExceptionTexture_Map("m10_0000", new string[] { "\\m10_00_torch_01.tpf", "\\m10_00_torch_01_n.tpf", "\\m10_00_torch_01_s.tpf", "\\m10_01_bg_forest.tpf", "\\m10_roof_05.tpf", "\\m10_01_church_00.tpf" }));
			exceptionTextures.Add(new ExceptionTexture_Map("m10_0001", new string[] { "\\m10_01_wall_25.tpf", "\\m10_01_wall_25_n.tpf", "\\m10_01_wall_26.tpf", "\\m10_01_wall_26_n.tpf", "\\m10_01_wall_27.tpf", "\\m10_01_wall_27_n.tpf", "\\m10_01_wall_28.tpf", "\\m10_01_wall_28_n.tpf", "\\m10_01_wall_34.tpf", "\\m10_01_wall_23.tpf", "\\m10_01_wall_35.tpf", "\\m10_01_tree_02.tpf" }));
			exceptionTextures.Add(new ExceptionTexture_Map("m10_0002", new string[] { "\\m10_lit_B1m2060.tpf", "\\m10_lit_B1m3222.tpf", "\\m10_lit_B0m2740.tpf" }));
		}
		else if (mapId == "m12_01_00_00")
		{
			exceptionTextures.Add(new ExceptionTexture_Map("m10_0001", new string[] { "\\m10_01_wall_23.tpf", "\\m10_base_stair_n.tpf" }));
			exceptionTextures.Add(new ExceptionTexture_Map("m15_0000", new string[] { "\\m15_wall_stone_01_n.tpf" }));
		}
		else if (mapId == "m14_01_00_00")
		{
			exceptionTextures.Add(new ExceptionTexture_PartsCommon(ExceptionTexture_PartsCommon_File.Body));
		}
		else if (mapId == "m15_01_00_00")
		{
			exceptionTextures.Add(new ExceptionTexture_Map("m17_0000", new string[] { "\\m17_wall_white_01.tpf", "\\m17_wall_white_01_n.tpf", "\\m17_wall_white_01_s.tpf", "\\m17_wall_relief_03.tpf", "\\m17_wall_relief_03_n.tpf", "\\m17_wall_relief_03_s.tpf", "\\m17_chapel_floor_02.tpf", "\\m17_chapel_floor_02_s.tpf" }));
			exceptionTextures.Add(new ExceptionTexture_Map("m17_0002", new string[] { "\\m17_arch_04.tpf", "\\m17_arch_04_n.tpf" }));
			exceptionTextures.Add(new ExceptionTexture_Map("m17_0003", new string[] { "\\m17_lit_B0m2070.tpf" }));
		}
		else if (mapId == "m16_00_00_00")
		{
			exceptionTextures.Add(new ExceptionTexture_Map("m12_0000", new string[] { "m12_00_ground_01.tpf", "m12_00_ground_01_n.tpf" }));
		}
		else if (mapId == "m17_00_00_00")
		{
			exceptionTextures.Add(new ExceptionTexture_Map("m15_0000", new string[] { "\\m15_cliff_02.tpf" }));
		}
		else if (mapId == "m18_00_00_00")
		{
			exceptionTextures.Add(new ExceptionTexture_Map("m10"));
			exceptionTextures.Add(new ExceptionTexture_Map("m10_0000", new string[] { "\\m10_01_cloud_01.tpf", "\\m10_01_cloud_01_n.tpf", "\\m10_01_distant_01.tpf", "\\m10_base_floor_ground_02.tpf", "\\m10_base_floor_ground_02_n.tpf", "\\m10_base_wall_03.tpf", "\\m10_base_wall_03_n.tpf", "\\m10_base_wall_stone.tpf", "\\m10_base_wall_stone_n.tpf", "\\m10_sky.tpf", "\\m10_wall_stone.tpf", "\\m10_wall_stone_n.tpf" }));
			exceptionTextures.Add(new ExceptionTexture_Map("m10_0001", new string[] { "\\m10_back_ground.tpf", "\\m10_base_floor_01.tpf", "\\m10_base_floor_01_n.tpf", "\\m10_base_wall_01.tpf", "\\m10_base_wall_01_n.tpf", "\\m10_base_wall_02.tpf", "\\m10_base_wall_02_n.tpf", "\\m10_base_wall_04.tpf", "\\m10_base_wall_arch.tpf", "\\m10_base_wall_arch_n.tpf", "\\m10_base_wall_arch_02.tpf", "\\m10_base_wall_arch_02_n.tpf", "\\m10_base_wall_block.tpf", "\\m10_base_wall_block_n.tpf", "\\m10_bg_shaft.tpf", "\\m10_cliff_01.tpf", "\\m10_cliff_01_n.tpf", "\\m10_floor_dirt.tpf" }));
			exceptionTextures.Add(new ExceptionTexture_Map("m10_0002", new string[] { "\\m10_grass_02.tpf", "\\m10_grass_03.tpf", "\\m10_grass_04.tpf", "\\m10_grass_05.tpf", "\\m10_grass_06.tpf", "\\m10_grass_06_n.tpf", "\\m10_grass_08.tpf", "\\m10_grass_10.tpf", "\\m10_grass_18.tpf", "\\m10_grass_19.tpf", "\\m10_grass_21.tpf" }));
			exceptionTextures.Add(new ExceptionTexture_Map("m10_0003", new string[] { "\\m10_section_01_n.tpf", "\\m10_tree_01.tpf", "\\m10_tree_01_n.tpf" }));
		}
		return exceptionTextures;
	}

	internal MapFiles GetMapUser(string customName)
	{
		MapFiles mapFile = new MapFiles();
		UserMapPaths userMapPath = UnitySingleton<UserDataService>.Instance.GetUserMapPaths(customName);
		return mapFile;
	}

	/// <summary>
	/// Unlike chr and obj bundles, the part bundle name carries a .dcx suffix. Entries 200 and 100
	/// are the mesh and textures.
	/// </summary>
	internal PartFiles GetPartDS(string partId)
	{
		int partsArchive = 0;
		string partsBasePath = FileLookup.Lookup("parts", out partsArchive);
		Bnd file = UnitySingleton<Workspace>.Instance.RootArchives[partsArchive].GetFile<Bnd>(string.Concat(partsBasePath, partId, ".partsbnd.dcx"));
		PartFiles partFile = new PartFiles();
		partFile.Mesh = file.GetFile<Flver>(200);
		partFile.Textures = file.GetFile<Tpf>(100);
		this.HydratePartExceptionTextures(partFile, partId);
		return partFile;
	}

	/// <summary>
	/// Adds three common parts packs to every part.
	/// </summary>
	private void HydratePartExceptionTextures(PartFiles partFiles, string partId)
	{
		int partsArchive = 0;
		string partsBasePath = FileLookup.Lookup("parts", out partsArchive);
		partFiles.ExtTpfs.Add(UnitySingleton<Workspace>.Instance.RootArchives[partsArchive].GetFile<Tpf>(string.Concat(partsBasePath, "Common_Body.tpf")));
		partFiles.ExtTpfs.Add(UnitySingleton<Workspace>.Instance.RootArchives[partsArchive].GetFile<Tpf>(string.Concat(partsBasePath, "Common_Body_M.tpf")));
		partFiles.ExtTpfs.Add(UnitySingleton<Workspace>.Instance.RootArchives[partsArchive].GetFile<Tpf>(string.Concat(partsBasePath, "Common_Ghost.tpf")));
		// For this one part, entry 8 of the facegen bundle goes straight into the shared
		// TextureCache instead of the part's own lists. Only the archive index from the "facegen"
		// lookup is used, with a fixed path.
		if (partId == "HD_A_9700")
		{
			int facegenArchive = 0;
			FileLookup.Lookup("facegen", out facegenArchive);
			UnitySingleton<TextureCache>.Instance.CacheTpf(UnitySingleton<Workspace>.Instance.RootArchives[facegenArchive].GetFile<Bnd>("/facegen/FaceGen.fgbnd").GetFile<Tpf>(8));
		}
	}

	/// <summary>
	/// The mesh path is read without a check, and the texture path is optional. User parts get no
	/// external packs.
	/// </summary>
	internal PartFiles GetPartUser(string customName)
	{
		PartFiles partFile = new PartFiles();
		UserPartPaths userPartPath = UnitySingleton<UserDataService>.Instance.GetUserPartPaths(customName);
		partFile.Mesh = Flver.FromFile(userPartPath.MeshPath);
		if (!string.IsNullOrEmpty(userPartPath.TexturesPath))
		{
			partFile.Textures = Tpf.FromFile(userPartPath.TexturesPath);
		}
		return partFile;
	}
}
