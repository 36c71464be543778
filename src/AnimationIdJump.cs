/*
 * Plays the animation whose id is typed into the input field, and does nothing when the controller
 * reports that id as unknown.
 */
using UnityEngine;

public class AnimationIdJump : MonoBehaviour
{
	[SerializeField]
	private UIInput _inputField;
	[SerializeField]
	private AnimationControllerRouter _animationController;

	public void TryJump() {
		var value = _inputField.value;
		// The id check runs first, so PlayAnimation only ever gets an id the controller knows.
		if (_animationController.Controller.HasAnimId(value)) {
			_animationController.Controller.PlayAnimation(value);
		}
	}
}
