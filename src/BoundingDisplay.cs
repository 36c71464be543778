using UnityEngine;

/// <summary>
/// Draws a wire box around all child skinned renderers when selected.
/// </summary>
public class BoundingDisplay : MonoBehaviour {

	private SkinnedMeshRenderer[] _renderers;
	private Bounds _bounds;

	public Color DrawColor = Color.yellow;
	
	// Update is called once per frame
	public void Update ()
	{
		// Looked up and measured afresh each frame, so the box follows what is loaded and cleared.
		_renderers = GetComponentsInChildren<SkinnedMeshRenderer>();
		_bounds = _renderers.Length > 0 ? _renderers[0].bounds : new Bounds();

		for(int i=0;i<_renderers.Length;++i)
		{
			_bounds.Encapsulate(_renderers[i].bounds);
		}
	}

	public void OnDrawGizmosSelected()
	{
		if(_renderers != null)
		{
			Gizmos.color = DrawColor;
			Gizmos.DrawWireCube(_bounds.center,_bounds.size);
		}
	}
}
