/*
 * Replaces the loaded element's DynamicData with a model loaded from a dropped .dae file.
 * HandleDragDrop requires a .dae first file, edit mode, a loaded element with DynamicData, a
 * single file and a UserElement. It then sends MeshFileDropping and starts the ColladaLoad
 * coroutine. The coroutine loads into a new object and swaps it in only on success.
 */
using System.IO;
using System.Collections;
using UnityEngine;
using com.ootii.Messages;
using System;

public class MeshReplacementDropper : MonoBehaviour
{
	public void Start() {
		UnitySingleton<DragAndDropHookManager>.Instance.OnDragDrop += HandleDragDrop;
	}

	private void HandleDragDrop(string[] files) {
		// Only the first file's extension is checked. A drop that is not .dae is ignored silently,
		// before any mode or count check.
		if (Path.GetExtension(files[0]).ToLower() != ".dae")
			return;

		if (Workspace.Instance.Mode != Workspace.ElementMode.Edit) {
			Messages.SendFeedback(Localization.Get("MeshDropper_NeedEditMode"));
			return;
		}

		if (Workspace.Instance.LoadedElement == null) {
			Debug.LogError("No loaded element during mesh DragDrop operation!");
			return;
		}

		if (Workspace.Instance.LoadedElement.DynamicData == null) {
			Debug.LogError("No DynamicData for loaded element during mesh DragDrop operation!");
			return;
		}

		if (files.Length > 1)
		{
			Messages.SendFeedback(Localization.Get("MeshDropper_OneFileOnly"));
			return;
		}

		if (!(Workspace.Instance.LoadedElement is UserElement))
			return;

		Debug.Log(string.Format("Mesh {0} dropped", files[0]));

		MessageDispatcher.SendMessage("MeshFileDropping");

		StartCoroutine(ColladaLoad(files[0]));
	}

	private IEnumerator ColladaLoad(string filename) {
		Messages.SendFeedback(string.Format(Localization.Get("Feedback_Importing_Collada"), Path.GetFileNameWithoutExtension(filename)));

		yield return new WaitForSeconds(1);

		
		GameObject tempGO = new GameObject("Collada Loading");
		Transform tempTrans = tempGO.transform;
		// The new object gets the old DynamicData's parent, with zero position, identity rotation
		// and unit scale relative to that parent.
		tempTrans.parent = Workspace.Instance.LoadedElement.DynamicData.transform.parent;
		tempTrans.localPosition = Vector3.zero;
		tempTrans.localRotation = Quaternion.identity;
		tempTrans.localScale = Vector3.one;

		bool success = false;

		ColladaLoader loader = this.gameObject.AddComponent<ColladaLoader>();

		try
		{
			if (loader.LoadDae(filename, tempGO))
			{
				// The old data is destroyed only after LoadDae returns true. If loading returns
				// false or throws, tempGO is destroyed instead and the old DynamicData stays in
				// place.
				Destroy(Workspace.Instance.LoadedElement.DynamicData);
				tempGO.name = Path.GetFileNameWithoutExtension(filename);
				Workspace.Instance.LoadedElement.DynamicData = tempGO;
				success = true;
			}
		}
		catch(Exception ex)
		{
			Debug.LogException(ex);
		}

		if (!success)
		{
			Messages.SendFeedback("Error loading Collada .DAE file -- See log for details.");
			Debug.LogError("Error loading Collada DAE");
			Destroy(tempGO);
		}
		else
			Messages.SendFeedback(Localization.Get("Feedback_Done"));
	}
}
