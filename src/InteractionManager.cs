/*
 * Lets the user click a submesh of the loaded element in Edit mode and outlines it. Update calls
 * Pick, which renders the scene with a picking shader into an offscreen texture, reads the colour
 * under the cursor and matches it against each material's _Index colour. The chosen
 * SkinnedMeshRenderer gets OutlineMaterial appended to its shared materials, and the previous one
 * has it removed. A SubmeshSelected message goes out on both select and clear. Leaving Edit mode
 * or a MeshFileDropping message clears the selection.
 */
using System.Linq;
using UnityEngine;

public class InteractionManager : UnitySingleton<InteractionManager> {

	public Camera PickingCamera;
	public Shader PickingShader;
	public Material OutlineMaterial;

	/// <summary>
	/// Renderer currently holding OutlineMaterial; null when nothing is selected.
	/// </summary>
	private SkinnedMeshRenderer _currentOutline;
	internal SkinnedMeshRenderer CurrentOutline { get { return _currentOutline; } }

	/// <summary>
	/// Allocated at screen size on the first pick, then reused for every later pick.
	/// </summary>
	private RenderTexture _pickingRenderTexture;

	public void Awake() {
		com.ootii.Messages.MessageDispatcher.AddListener("MeshFileDropping", HandleMeshFileDropping);
	}

	public void OnDestroy() {
		com.ootii.Messages.MessageDispatcher.RemoveListener("MeshFileDropping", HandleMeshFileDropping);
	}  

	private void HandleMeshFileDropping(com.ootii.Messages.IMessage message) {
		UnhiliteSelection();
	} 

	public void Update() {
		// Outside Edit mode the selection is cleared every frame, so no outline persists.
		if (UnitySingleton<Workspace>.Instance.Mode == Workspace.ElementMode.Edit) {
			// Clicks over a UI widget are ignored, so using the UI does not change the selection.
			if (UICamera.hoveredObject == null && Input.GetButtonDown("Select Mesh")) {
				SkinnedMeshRenderer picked;
				if (Pick(out picked)) {
					// Removing the outline from the previous renderer first means reselecting the
					// same renderer does not stack two outline slots.
					RemoveOutline(_currentOutline);
					AddOutline(picked);
					_currentOutline = picked;
					com.ootii.Messages.MessageDispatcher.SendMessage("SubmeshSelected");
				}
				else {
					UnhiliteSelection();
				}
			}

		}
		else {
			UnhiliteSelection();
		}
	}

	internal void Unpick() {
		UnhiliteSelection();
	}

	private void UnhiliteSelection() {
		RemoveOutline(_currentOutline);
		_currentOutline = null;
		com.ootii.Messages.MessageDispatcher.SendMessage("SubmeshSelected");
	}

	private bool Pick(out SkinnedMeshRenderer pickedObject) {
		if (UnitySingleton<Workspace>.Instance.LoadedElement == null) {
			pickedObject = null;
			return false;
		}

		// Copying the main camera keeps each picking pixel aligned with the pixel the user sees
		// under the cursor.
		PickingCamera.CopyFrom(Camera.main);
		if (_pickingRenderTexture == null) {
			_pickingRenderTexture = RenderTexture.GetTemporary(Screen.width, Screen.height, 16);
		}
		PickingCamera.targetTexture = _pickingRenderTexture;

		RenderTexture prevRt = RenderTexture.active;
		// ReadPixels reads from RenderTexture.active, so the picking texture must be active here.
		// The previous target is restored afterwards.
		RenderTexture.active = _pickingRenderTexture;
		PickingCamera.RenderWithShader(PickingShader, null);
		Texture2D groundTruthPixel = new Texture2D(1, 1, TextureFormat.RGB24, false);
		// The y coordinate is mirrored against the screen height. For example, a mouse at y 100 on
		// a 1080-high screen reads row 980.
		groundTruthPixel.ReadPixels(new Rect(Input.mousePosition.x, Screen.height - Input.mousePosition.y, 1f, 1f), 0, 0);
		groundTruthPixel.Apply();
		RenderTexture.active = prevRt;

		Color targetIndex = groundTruthPixel.GetPixel(0, 0);

		SkinnedMeshRenderer[] meshRenderers = UnitySingleton<Workspace>.Instance.LoadedElement.DynamicData.GetComponentsInChildren<SkinnedMeshRenderer>();
		SkinnedMeshRenderer foundRenderer = null;

		for (int i = 0; i < meshRenderers.Length; i++) {
			SkinnedMeshRenderer r = meshRenderers[i];
			// The first material whose _Index colour equals the sampled pixel wins. The inner
			// break and the outer check end both loops.
			for (int j = 0; j < r.sharedMaterials.Length; j++) {
				Material sm = r.sharedMaterials[j];
				if (sm.HasProperty("_Index")) {
					Color index = sm.GetColor("_Index");
					// Exact Color equality is used, so index colours must come through the RGB24
					// readback unchanged.
					if (index == targetIndex) {
						foundRenderer = r;
						break;
					}
				}
			}
			if (foundRenderer != null) {
				break;
			}
		}

		pickedObject = foundRenderer;

		return pickedObject != null;
	}

	/// <summary>
	/// Rebuilds sharedMaterials without OutlineMaterial. A null renderer is ignored.
	/// </summary>
	private void RemoveOutline(SkinnedMeshRenderer meshRenderer) {
		if (meshRenderer == null) {
			return;
		}

		for (int i = 0; i < meshRenderer.sharedMaterials.Length; i++) {
			Material mat = meshRenderer.sharedMaterials[i];
			if (mat == OutlineMaterial) {
				var matList = new System.Collections.Generic.List<Material>(meshRenderer.sharedMaterials);
				matList.Remove(mat);
				meshRenderer.sharedMaterials = matList.ToArray();
			}
		}
	}

	/// <summary>
	/// Appends OutlineMaterial as an extra material slot at the end of the renderer's shared
	/// materials.
	/// </summary>
	private void AddOutline(SkinnedMeshRenderer meshRenderer) {
		if (meshRenderer == null) {
			return;
		} 
				
		System.Collections.Generic.List<Material> matList = new System.Collections.Generic.List<Material>(meshRenderer.sharedMaterials);
		matList.Add(OutlineMaterial);
		meshRenderer.sharedMaterials = matList.ToArray();
	}
}
