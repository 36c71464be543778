/*
 * On each ElementLoaded message, shows the target when an element is loaded and hides it when none
 * is. _invert reverses this.
 */
using UnityEngine;
using com.ootii.Messages;

public class ActiveByLoadedElement : MonoBehaviour
{
	[SerializeField] private bool _invert;
	[SerializeField] private GameObject _target;

	public void Awake() {
		MessageDispatcher.AddListener("ElementLoaded", HandleElementLoaded);
	}

	public void OnDestroy() {
		MessageDispatcher.RemoveListener("ElementLoaded", HandleElementLoaded);
	}

	private void HandleElementLoaded(IMessage message) {
		// The != works as XOR. For example, a loaded element with _invert set gives true != true,
		// which is false, so the target is hidden.
		_target.SetActive((Workspace.Instance.LoadedElement != null) != _invert);
	}
}
