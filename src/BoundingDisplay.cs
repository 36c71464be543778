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
		if(_renderers == null)
		{
			// Renderers are looked up once; children added later are not picked up.
			_renderers = GetComponentsInChildren<SkinnedMeshRenderer>();
		}

		for(int i=0;i<_renderers.Length;++i)
		{
			// Bounds only grow, as they are never reset between frames.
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
