/*
 * Loads a whole character outfit, one part at a time, from a CharacterData description.
 * LoadAllParts hides CosplayRoot and then yields on each part's coroutine in turn: hair, face,
 * head, body, arms, legs, left weapon and right weapon. Each part's loading coroutine therefore
 * finishes before the next starts, and the root is shown again at the end. Missing parts fall back
 * to the male or female defaults held by LoadNudeCharacterOnEnable. HandleLoadComplete counts
 * completions and runs the final callback when the count reaches zero.
 */
using System.Collections;
using UnityEngine;
using com.ootii.Messages;

public class LoadCharacter : MonoBehaviour {

	[SerializeField]
	private PartLoaders _loaders;
	[SerializeField]
	private LoadNudeCharacterOnEnable _nudeCharacterScript;

	/// <summary>
	/// Number of parts still to report completion. LoadAllParts sets it to 8, one per part load,
	/// and HandleLoadComplete decrements it.
	/// </summary>
	private int _partsToLoad;

	[System.Serializable]
	internal class PartLoaders {
		public LoadPart HairLoader;
		public LoadPart FaceLoader;
		public LoadPart HeadLoader;
		public LoadPart BodyLoader;
		public LoadPart ArmsLoader;
		public LoadPart LegsLoader;
		public LoadPart LWeaponLoader;
		public LoadPart RWeaponLoader;
	}

	[System.Serializable]
	internal class CharacterData {
		public CosplaySexToggle.GenderType Gender;
		public CharacterPartData Hair;
		public CharacterPartData Face;
		public CharacterPartData Head;
		public CharacterPartData Body;
		public CharacterPartData Arms;
		public CharacterPartData Legs;
		public CharacterPartData LWeapon;
		public CharacterPartData RWeapon;
	}

	[System.Serializable]
	internal class CharacterPartData {
		/// <summary>
		/// A null or empty Path makes LoadPart load a blank part.
		/// </summary>
		public string Path;
		/// <summary>
		/// A value of -1 means no icon; LoadPart then shows icon 0 and hides the platter.
		/// </summary>
		public int MaleIconId = -1, FemaleIconId = -1;
		public string NameEN;
		public string NameJP;
		public int WeaponIconId;
	}

	internal IEnumerator LoadAllParts(CharacterData characterData) {
		_partsToLoad = 8;
		// The root stays inactive while parts are swapped and is reactivated after the last yield.
		UnitySingleton<Workspace>.Instance.CosplayRoot.gameObject.SetActive(false);
		CharacterPartData partData;
		// A head whose path is outside this list gets a blank hair part. A null head, or a head
		// named here, keeps the given or default hair.
		if (characterData.Head != null && 
            characterData.Head.Path != @"/parts/HD_M_0000.partsbnd.dcx" && 
            characterData.Head.Path != @"/parts/HD_F_0000.partsbnd.dcx" &&
            characterData.Head.Path != @"/parts/HD_M_9379.partsbnd.dcx" && 
            characterData.Head.Path != @"/parts/HD_M_9540.partsbnd.dcx" &&
            characterData.Head.Path != @"/parts/HD_M_9372.partsbnd.dcx" && 
            characterData.Head.Path != @"/parts/HD_A_1000.partsbnd.dcx" &&
            characterData.Head.Path != @"/parts/HD_M_9480.partsbnd.dcx" && 
            characterData.Head.Path != @"/parts/HD_F_9480.partsbnd.dcx" &&
            characterData.Head.Path != @"/parts/HD_A_5370.partsbnd.dcx" && 
            characterData.Head.Path != @"/parts/HD_M_9520.partsbnd.dcx" &&
            characterData.Head.Path != @"/parts/HD_A_3460.partsbnd.dcx" && 
            characterData.Head.Path != @"/parts/HD_M_2540.partsbnd.dcx" &&
            characterData.Head.Path != @"/parts/HD_M_9371.partsbnd.dcx" && 
            characterData.Head.Path != @"/parts/HD_M_9420.partsbnd.dcx" &&
            characterData.Head.Path != @"/parts/HD_M_9460.partsbnd.dcx" && 
            characterData.Head.Path != @"/parts/HD_M_9370.partsbnd.dcx" &&
            characterData.Head.Path != @"/parts/HD_A_9130.partsbnd.dcx" && 
            characterData.Head.Path != @"/parts/HD_M_9230.partsbnd.dcx" &&
            characterData.Head.Path != @"/parts/HD_F_9372.partsbnd.dcx" && 
            characterData.Head.Path != @"/parts/HD_F_9370.partsbnd.dcx" &&
            characterData.Head.Path != @"/parts/HD_F_9420.partsbnd.dcx" && 
            characterData.Head.Path != @"/parts/HD_F_9370.partsbnd.dcx" &&
            characterData.Head.Path != @"/parts/HD_F_9450.partsbnd.dcx") 
            {
			// Yielding the returned Coroutine suspends LoadAllParts until that part's coroutine
			// has finished.
			yield return LoadPart(new CharacterPartData(), _loaders.HairLoader, characterData.Gender, UnitySingleton<Workspace>.Instance.CosplayHRRoot, ModalPartListPopulator.ElementListType.Hair);
		}
		else {
			partData = characterData.Hair ?? GetGenderedCharacterData(characterData.Gender).Hair;
			yield return LoadPart(partData, _loaders.HairLoader, characterData.Gender, UnitySingleton<Workspace>.Instance.CosplayHRRoot, ModalPartListPopulator.ElementListType.Hair);
		}

		// The heads listed here get a blank face part. Every other head, and a null head, takes
		// the given or default face.
		if (characterData.Head != null &&
			(characterData.Head.Path == @"/parts/HD_A_9700.partsbnd.dcx" ||
			characterData.Head.Path == @"/parts/HD_A_9101.partsbnd.dcx" ||
			characterData.Head.Path == @"/parts/HD_A_9490.partsbnd.dcx" ||
			characterData.Head.Path == @"/parts/HD_A_9610.partsbnd.dcx" ||
			characterData.Head.Path == @"/parts/HD_A_9600.partsbnd.dcx" ||
            characterData.Head.Path == @"/parts/HD_A_2870.partsbnd.dcx" ||
			characterData.Head.Path == @"/parts/HD_A_9630.partsbnd.dcx" ||
			characterData.Head.Path == @"/parts/HD_A_9730.partsbnd.dcx" ||
			characterData.Head.Path == @"/parts/HD_A_9470.partsbnd.dcx" ||
			characterData.Head.Path == @"/parts/HD_A_9430.partsbnd.dcx" ||
			characterData.Head.Path == @"/parts/HD_A_9710.partsbnd.dcx" ||
			characterData.Head.Path == @"/parts/HD_A_9560.partsbnd.dcx" ||
			characterData.Head.Path == @"/parts/HD_A_2780.partsbnd.dcx" ||
			characterData.Head.Path == @"/parts/HD_M_9740.partsbnd.dcx")) {
			yield return LoadPart(new CharacterPartData(), _loaders.FaceLoader, characterData.Gender, UnitySingleton<Workspace>.Instance.CosplayFCRoot, ModalPartListPopulator.ElementListType.Face);
		}
		else {
			partData = characterData.Face ?? GetGenderedCharacterData(characterData.Gender).Face;
			yield return LoadPart(partData, _loaders.FaceLoader, characterData.Gender, UnitySingleton<Workspace>.Instance.CosplayFCRoot, ModalPartListPopulator.ElementListType.Face);
		}
		

		// From here on, every null part falls back to the gendered default data.
		partData = characterData.Head ?? GetGenderedCharacterData(characterData.Gender).Head;
		yield return LoadPart(partData, _loaders.HeadLoader, characterData.Gender, UnitySingleton<Workspace>.Instance.CosplayHDRoot, ModalPartListPopulator.ElementListType.Head);

		partData = characterData.Body ?? GetGenderedCharacterData(characterData.Gender).Body;
		yield return LoadPart(partData, _loaders.BodyLoader, characterData.Gender, UnitySingleton<Workspace>.Instance.CosplayBDRoot, ModalPartListPopulator.ElementListType.Body);

		partData = characterData.Arms ?? GetGenderedCharacterData(characterData.Gender).Arms;
		yield return LoadPart(partData, _loaders.ArmsLoader, characterData.Gender, UnitySingleton<Workspace>.Instance.CosplayAMRoot, ModalPartListPopulator.ElementListType.Arms);
		
		partData = characterData.Legs ?? GetGenderedCharacterData(characterData.Gender).Legs;
		yield return LoadPart(partData, _loaders.LegsLoader, characterData.Gender, UnitySingleton<Workspace>.Instance.CosplayLGRoot, ModalPartListPopulator.ElementListType.Legs);

		partData = characterData.LWeapon ?? GetGenderedCharacterData(characterData.Gender).LWeapon;
		yield return LoadPart(partData, _loaders.LWeaponLoader, characterData.Gender, UnitySingleton<Workspace>.Instance.CosplayWPLeftRoot, ModalPartListPopulator.ElementListType.Weapon);

		partData = characterData.RWeapon ?? GetGenderedCharacterData(characterData.Gender).RWeapon;
		yield return LoadPart(partData, _loaders.RWeaponLoader, characterData.Gender, UnitySingleton<Workspace>.Instance.CosplayWPRightRoot, ModalPartListPopulator.ElementListType.Weapon);

		UnitySingleton<Workspace>.Instance.CosplayRoot.gameObject.SetActive(true);
	}

	/// <summary>
	/// Any gender other than Male uses FemaleData.
	/// </summary>
	private CharacterData GetGenderedCharacterData(CosplaySexToggle.GenderType gender) {
		if (gender == CosplaySexToggle.GenderType.Male)
			return _nudeCharacterScript.MaleData;

		return _nudeCharacterScript.FemaleData;
	}

	private Coroutine LoadPart(CharacterPartData partData, LoadPart loader, CosplaySexToggle.GenderType gender, Transform root, ModalPartListPopulator.ElementListType partType) {
		// A blank load still routes through HandleLoadComplete, so the part counter keeps
		// decreasing.
		if (string.IsNullOrEmpty(partData.Path)) {
			//Just load a blank part
			return loader.Load(string.Empty, new PartDisplayData(), root, partType, HandleLoadComplete);				
		}
		
		PartDisplayData data = new PartDisplayData {
			NameEN = partData.NameEN,
			NameJP = partData.NameJP,
			CurrentIconId = partType == ModalPartListPopulator.ElementListType.Weapon ? partData.WeaponIconId : gender == CosplaySexToggle.GenderType.Male ? partData.MaleIconId : partData.FemaleIconId,
			MaleArmourIconId = partData.MaleIconId,
			FemaleArmourIconId = partData.FemaleIconId,
			WeaponIconId = partData.WeaponIconId,
		};		
		return loader.Load(partData.Path, data, root, partType, HandleLoadComplete);
	}

	/// <summary>
	/// obj is the element just loaded, and loadCompleteCallback comes from the loader. Only the
	/// completion that brings the count to 0 runs it; for a blank last part, that callback is
	/// NullCompleteCallback.
	/// </summary>
	private void HandleLoadComplete(Element obj, System.Action<Element> loadCompleteCallback) {
		_partsToLoad--;
		if (_partsToLoad == 0 && loadCompleteCallback != null) {
			loadCompleteCallback(obj);	
		}
	}
}
