/*
 * On every enable, loads the default male or female outfit chosen by the sex toggle through
 * LoadCharacter. LoadCharacter also uses the same two data sets as per-part fallbacks.
 */
using UnityEngine;

public class LoadNudeCharacterOnEnable : MonoBehaviour {

	[SerializeField]
	private CosplaySexToggle _sexToggle;
	[SerializeField]
	internal LoadCharacter.CharacterData MaleData;
	[SerializeField]
	internal LoadCharacter.CharacterData FemaleData;
	[SerializeField]
	private LoadCharacter _loadCharacter;

	public void OnEnable() {
		LoadCharacter.CharacterData toLoad = _sexToggle.SelectedGender == CosplaySexToggle.GenderType.Male ? MaleData : FemaleData;
		StartCoroutine(_loadCharacter.LoadAllParts(toLoad));
	}
}
