/*
 * Keeps region drawing in step with a UI toggle. Each change pushes the toggle value, negated when
 * Invert is set, to every SphereDraw and BoxDraw found in the scene.
 */
using UnityEngine;
using com.ootii.Messages;

public class EnableRegionDrawCheckbox : MonoBehaviour {
	public UIToggle Checkbox;
	public bool Invert;

	public void Start() {
		EventDelegate.Add(Checkbox.onChange, HandleCheckboxChange);
	}

	private void HandleCheckboxChange() {
		SphereDraw[] shpDraws = FindObjectsOfType<SphereDraw>();
		for (int i = 0; i < shpDraws.Length; i++) {
			shpDraws[i].EnableDraw(Invert ? !Checkbox.value : Checkbox.value);
		}

		BoxDraw[] boxDraws = FindObjectsOfType<BoxDraw>();
		for (int i = 0; i < boxDraws.Length; i++) {
			boxDraws[i].EnableDraw(Invert ? !Checkbox.value : Checkbox.value);
		}
	}

	/// <summary>
	/// Reapplies the current toggle state without a change event. FindObjectsOfType sees only
	/// objects active at call time.
	/// </summary>
	internal void Refresh() {
		HandleCheckboxChange();
	}
}
