/*
 * Each frame, while a mesh is loading, this shows the disabled sprite and turns the collider off
 * so the button cannot be clicked. Otherwise it does the reverse.
 */
using UnityEngine;

public class DisableButtonWhenLoading : MonoBehaviour
{
	[SerializeField] private Collider _collider;
	[SerializeField] private Behaviour _disabledSprite;

	public void Update()
	{
		_disabledSprite.enabled = UnitySingleton<UnityMeshInterop>.Instance.IsCurrentlyLoadingMesh;
		_collider.enabled = !UnitySingleton<UnityMeshInterop>.Instance.IsCurrentlyLoadingMesh;
	}
}
