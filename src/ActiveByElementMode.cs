/*
 * On each ElementModeChanged message, sets the target of every entry whose Mode equals the
 * workspace's current mode to that entry's Active state. Entries for other modes are left
 * unchanged.
 */
using com.ootii.Messages;
using UnityEngine;

public class ActiveByElementMode : MonoBehaviour {

	[System.Serializable]
	public class ModeActive {
		public Workspace.ElementMode Mode;
		public GameObject Target;
		public bool Active;
	}

	public ModeActive[] ModeActives;

	public void Awake() {
		MessageDispatcher.AddListener("ElementModeChanged", HandleElementModeChanged);
	}

	public void OnDestroy() {
		MessageDispatcher.RemoveListener("ElementModeChanged", HandleElementModeChanged);
	}

	private void HandleElementModeChanged(IMessage m) {
		for (int i = 0; i < ModeActives.Length; i++) {
			ModeActive ma = ModeActives[i];
			// Several entries can match one mode and are applied in array order, so a later entry
			// for the same Target overrides an earlier one.
			if (ma.Mode == Workspace.Instance.Mode)
				ma.Target.SetActive(ma.Active);
		}
	}
}
