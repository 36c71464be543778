/*
 * Opens a character-preset picker on click. When a preset is confirmed, it reads parameter tables
 * and their definitions from the Workspace root archives and finds the preset row by ID. It then
 * settles the gender and turns each equipment slot ID into a part file path, with icon IDs or
 * display names. The result goes to LoadCharacter as one CharacterData in a coroutine. The
 * preset's English and Japanese names are kept so the label follows LanguageSet messages.
 */
using com.ootii.Messages;

using System;
using System.IO;

using UnityEngine;
using DSMapLoader;

public class ShowCharInitSelectOnClick : MonoBehaviour
{
	[SerializeField]
	private CosplaySexToggle _sexToggle;
	[SerializeField]
	private LoadCharacter _loadCharacter;
	[SerializeField]
	private UILabel _outputLabel;
	
	/// <summary>
	/// Names of the last applied preset, stored so HandleLanguageSet can relabel without reloading
	/// anything.
	/// </summary>
	private string _lastPresetNameEN;
	private string _lastPresetNameJP;
	
	
	public void Awake()
	{
		MessageDispatcher.AddListener("LanguageSet", this.HandleLanguageSet);
	}
	
	private void HandleLanguageSet(IMessage message)
	{
		// Any language other than English shows the Japanese name.
		_outputLabel.text = Localization.language == "English" ? _lastPresetNameEN : _lastPresetNameJP;
	}
	
	public void OnClick()
	{
		// The verify callback accepts every preset; the last two arguments are passed as null.
		UnitySingleton<CharInitSelect>.Instance.Show(HandleCharInitSelect, HandleVerifyCharInit, null, null);
	}
	
	private void HandleCharInitSelect(bool isOk, int charInitId, string displayNameEN, string displayNameJP, object arg)
	{
		if (! isOk)
			return;
		
		
		int gameParamsId;
		// FileLookup gives a directory prefix, and through the out value the index of the root
		// archive that holds it.
		string gameParamsDir = FileLookup.Lookup("param", out gameParamsId);
		Bnd gameParams = UnitySingleton<Workspace>.Instance.RootArchives[gameParamsId].GetFile<Bnd>(gameParamsDir + "GameParam/GameParam.parambnd.dcx");
		// Tables and definitions are picked by fixed index within their archives; each table gets
		// ReadColumns with its definition before any column is read by name.
		Param charInitParam = gameParams.GetFile<Param>(0x19);
		
		int paramDefsId;
		string paramDefsDir = FileLookup.Lookup("paramdef", out paramDefsId);
		Bnd paramDefs = UnitySingleton<Workspace>.Instance.RootArchives[paramDefsId].GetFile<Bnd>(paramDefsDir + "paramdef.paramdefbnd.dcx");
		Paramdef charInitDef = paramDefs.GetFile<Paramdef>(0x24);
		charInitParam.ReadColumns(charInitDef);
		
		
		ParamRow charInitRow = null;
		// Linear search by row ID; if no row matches, the method logs and returns before the
		// gender or character is touched.
		for (int i = 0; i < charInitParam.Rows.Length; i++)
		{
			ParamRow row = charInitParam.Rows[i];
			if (row.ID == charInitId)
			{
				charInitRow = row;
				break;
			}
		}
		if (charInitRow == null)
		{
			Debug.LogError(string.Format("CharInitId {0} selected in modal dialog, but not found in params!", charInitId));
			return;
		}
		
		
		// Gender starts as the toggle's current choice. Only a type-2 preset overrides it: sex 1
		// gives Male and 0 gives Female. Any other sex value, or an unsupported type, logs and
		// keeps the toggle value.
		CosplaySexToggle.GenderType gender = _sexToggle.SelectedGender;
		byte playerType = charInitParam.GetU8(charInitRow, "npcPlayerType");
		if (playerType == 2) // "player" id that specifies gender
		{
			byte playerSex = charInitParam.GetU8(charInitRow, "npcPlayerSex");
			if (playerSex == 1)
				gender = CosplaySexToggle.GenderType.Male;
			else if (playerSex == 0)
				gender = CosplaySexToggle.GenderType.Female;
			else
				Debug.LogError(string.Format("Invalid gender {0} specified in params!", playerSex));
		}
		else if (playerType != 0) // player type 0 = the currently selected character
		{
			Debug.LogError(string.Format("Unsupported NPC Player Type {0} specified in params!", playerType));
		}
		
		
		// The gender letter, M or F, goes into part file names; the toggle is also set so it
		// matches the preset.
		string genderStr = gender == CosplaySexToggle.GenderType.Male ? "M" : "F";
		_sexToggle.SetGender(gender);
		
		
		Paramdef protDef = paramDefs.GetFile<Paramdef>(0x0D);
		Param protParam = gameParams.GetFile<Param>(0x01);
		protParam.ReadColumns(protDef);
		
		Paramdef weapDef = paramDefs.GetFile<Paramdef>(0x0C);
		Param weapParam = gameParams.GetFile<Param>(0x00);
		weapParam.ReadColumns(weapDef);
		
		Paramdef facegenDef = paramDefs.GetFile<Paramdef>(0x25);
		Param facegenParam = gameParams.GetFile<Param>(0x1A);
		facegenParam.ReadColumns(facegenDef);
		
		
		// Item names are looked up in the item message archive first and in the menu archive as a
		// fallback, for English and Japanese; GetHairData uses both.
		int msgFileId;
		string msgDir = FileLookup.Lookup("msg", out msgFileId);
		Bnd modelMsgsEN = UnitySingleton<Workspace>.Instance.RootArchives[msgFileId].GetFile<Bnd>(msgDir + "ENGLISH/item.msgbnd");
		Bnd patchMsgsEN = UnitySingleton<Workspace>.Instance.RootArchives[msgFileId].GetFile<Bnd>(msgDir + "ENGLISH/menu.msgbnd");
		Bnd modelMsgsJP = UnitySingleton<Workspace>.Instance.RootArchives[msgFileId].GetFile<Bnd>(msgDir + "JAPANESE/item.msgbnd");
		Bnd patchMsgsJP = UnitySingleton<Workspace>.Instance.RootArchives[msgFileId].GetFile<Bnd>(msgDir + "JAPANESE/menu.msgbnd");
		Fmg protFmgEN = modelMsgsEN.GetFile<Fmg>(0x0C);
		Fmg protPatchFmgEN = patchMsgsEN.GetFile<Fmg>(0x75);
		Fmg protFmgJP = modelMsgsJP.GetFile<Fmg>(0x0C);
		Fmg protPatchFmgJP = patchMsgsJP.GetFile<Fmg>(0x75);
		
		
		// Retrieve facegen data....
		LoadCharacter.CharacterPartData hair = GetHairData(charInitParam.GetS32(charInitRow, "npcPlayerFaceGenId"), facegenParam, protParam, genderStr, protFmgEN, protPatchFmgEN, protFmgJP, protPatchFmgJP);
		LoadCharacter.CharacterPartData face = GetFaceData(genderStr);
		// Armour slots use prot rows and the two hands use weapon rows; a part is null when its
		// slot ID is -1 or no row matches.
		LoadCharacter.CharacterPartData head = GetProtData(charInitParam.GetS32(charInitRow, "equip_Helm"), protParam, "HD", genderStr);
		LoadCharacter.CharacterPartData body = GetProtData(charInitParam.GetS32(charInitRow, "equip_Armer"), protParam, "BD", genderStr);
		LoadCharacter.CharacterPartData arms = GetProtData(charInitParam.GetS32(charInitRow, "equip_Gaunt"), protParam, "AM", genderStr);
		LoadCharacter.CharacterPartData legs = GetProtData(charInitParam.GetS32(charInitRow, "equip_Leg"), protParam, "LG", genderStr);
		LoadCharacter.CharacterPartData lWeap = GetWeapData(charInitParam.GetS32(charInitRow, "equip_Wep_Left"), weapParam);
		LoadCharacter.CharacterPartData rWeap = GetWeapData(charInitParam.GetS32(charInitRow, "equip_Wep_Right"), weapParam);
		
		var containerData = new LoadCharacter.CharacterData
		{
			Gender = gender,
			Hair = hair,
			Face = face,
			Head = head,
			Body = body,
			Arms = arms,
			Legs = legs,
			LWeapon = lWeap,
			RWeapon = rWeap
		};
		
		
		// Names are stored before loading starts so that a later language change can relabel.
		_lastPresetNameEN = displayNameEN;
		_lastPresetNameJP = displayNameJP;
		_outputLabel.text = Localization.language == "English" ? displayNameEN : displayNameJP;
		// Loading runs as a coroutine on this component, using the assembled CharacterData.
		StartCoroutine(_loadCharacter.LoadAllParts(containerData));
	}
	
	/// <summary>
	/// Maps the facegen row's hairStyle to a prot ID: 1000 for M or 3000 otherwise, plus style
	/// times 100, so F with style 2 gives 3200. That row supplies equipModelId and its names, taken
	/// from the item table, then the menu table, then LanguageManager by file path. With no facegen
	/// row, model 0 and LanguageManager names are used. A missing prot row returns null.
	/// </summary>
	private LoadCharacter.CharacterPartData GetHairData(
		int facegenId,
		Param facegenParam,
		Param protParam,
		string gender,
		Fmg protFmgEN,
		Fmg protPatchFmgEN,
		Fmg protFmgJP,
		Fmg protPatchFmgJP)
	{
		ParamRow facegenRow = null;
		for (int i = 0; i < facegenParam.Rows.Length; i++)
		{
			ParamRow row = facegenParam.Rows[i];
			if (row.ID == facegenId)
			{
				facegenRow = row;
				break;
			}
		}
		
		byte styleId;
		string nameEN = null;
		string nameJP = null;
		int equipModelId = 0;
		
		if (facegenRow != null)
		{
			styleId = facegenParam.GetU8(facegenRow, "hairStyle");

			int protId = gender == "M" ? 1000 : 3000;
			protId += styleId * 100;
			ParamRow row = null;
			for (int i = 0; i < protParam.Rows.Length; i++)
			{
				ParamRow r = protParam.Rows[i];
				if (r.ID == protId)
				{
					row = r;
					break;
				}
			}
			if (row == null)
			{
				Debug.LogError(string.Format("Requested Prot with equipModelId {0} but not found!", styleId));
				return null;
			}
			
			equipModelId = protParam.GetU16(row, "equipModelId");
			
			if (! protFmgEN.Strings.TryGetValue(row.ID, out nameEN))
				protPatchFmgEN.Strings.TryGetValue(row.ID, out nameEN);
			
			if (! protFmgJP.Strings.TryGetValue(row.ID, out nameJP))
				protPatchFmgJP.Strings.TryGetValue(row.ID, out nameJP);
		}
		
		
		// The 0000 format pads to four digits, so M with model 12 gives
		// /parts/HR_M_0012.partsbnd.dcx.
		string path = string.Format(@"/parts/HR_{0}_{1:0000}.partsbnd.dcx", gender, equipModelId);
		
		if (string.IsNullOrEmpty(nameEN) || string.IsNullOrEmpty(nameJP))
		{
			if (string.IsNullOrEmpty(nameEN))
				nameEN = LanguageManager.GetFor(path, "English");
			if (string.IsNullOrEmpty(nameJP))
				nameJP = LanguageManager.GetFor(path, "日本語");
		}
		
		var data = new LoadCharacter.CharacterPartData
		{
			Path = path,
			NameEN = nameEN,
			NameJP = nameJP
		};
		return data;
	}
	
	/// <summary>
	/// The face always uses model 9000 for the given gender and carries no names or icon IDs.
	/// </summary>
	private LoadCharacter.CharacterPartData GetFaceData(string gender)
	{
		string path = string.Format(@"/parts/FC_{0}_9000.partsbnd.dcx", gender);
		
		var data = new LoadCharacter.CharacterPartData
		{
			Path = path
		};
		return data;
	}
	
	/// <summary>
	/// Returns null for slot ID -1. Otherwise it rounds the ID down to a multiple of 100 before the
	/// row lookup, so 21350 becomes 21300. The row's equipModelGender replaces the gender letter: 0
	/// gives A, 1 gives M, 2 gives F, and any other value keeps the caller's letter.
	/// </summary>
	private LoadCharacter.CharacterPartData GetProtData(int id, Param protParam, string partType, string gender)
	{
		if (id == -1)
		{
			return null;
		}

		id = (id / 100) * 100;
		ParamRow row = null;
		for (int i = 0; i < protParam.Rows.Length; i++)
		{
			if (protParam.Rows[i].ID == id)
			{
				row = protParam.Rows[i];
				break;
			}
		}
		if (row == null)
		{
			Debug.LogWarning(string.Format("Requested Prot ID {0} but not found!", id));
			return null;
		}
		
		byte protSex = protParam.GetU8(row, "equipModelGender");
		switch (protSex)
		{
			case 0:
				gender = "A";
				break;
			case 1:
				gender = "M";
				break;
			case 2:
				gender = "F";
				break;
		}
		
		ushort equipModelId = protParam.GetU16(row, "equipModelId");
		// For example BD, M and model 45 give /parts/BD_M_0045.partsbnd.dcx; both gendered icon
		// IDs are returned with the path.
		string path = string.Format(@"/parts/{0}_{1}_{2:0000}.partsbnd.dcx", partType, gender, equipModelId);
		ushort maleIconId = protParam.GetU16(row, "iconIdM");
		ushort femaleIconId = protParam.GetU16(row, "iconIdF");
		
		var data = new LoadCharacter.CharacterPartData
		{
			Path = path,
			MaleIconId = maleIconId,
			FemaleIconId = femaleIconId
		};
		return data;
	}
	
	/// <summary>
	/// Uses the same -1 and round-down-to-100 rules as GetProtData; weapon paths always use the A
	/// letter and carry a single icon ID.
	/// </summary>
	private LoadCharacter.CharacterPartData GetWeapData(int id, Param weapParam)
	{
		if (id == -1)
		{
			return null;
		}

		id = (id / 100) * 100;
		ParamRow row = null;
		for (int i = 0; i < weapParam.Rows.Length; i++)
		{
			if (weapParam.Rows[i].ID == id)
			{
				row = weapParam.Rows[i];
				break;
			}
		}
		if (row == null)
		{
			Debug.LogWarning(string.Format("Requested Weap ID {0} but not found!", id));
			return null;
		}
		
		ushort equipModelId = weapParam.GetU16(row, "equipModelId");
		string path = string.Format(@"/parts/WP_A_{0:0000}.partsbnd.dcx", equipModelId);
		ushort iconId = weapParam.GetU16(row, "iconId");
		
		var data = new LoadCharacter.CharacterPartData
		{
			Path = path,
			WeaponIconId = iconId
		};
		return data;
	}
	
	/// <summary>
	/// Accepts every preset without checking it.
	/// </summary>
	private bool HandleVerifyCharInit(int charInitId, string displayNameEN, string displayNameJP)
	{
		return true;
	}
}
