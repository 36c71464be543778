using UnityEngine;

/// <summary>
/// If attached to a camera, this script will move the camera's transform so that it matches the CameraController's perspective, and
/// it will lock on to the given target.
/// </summary>
public class OrientationVisualizerCamera : MonoBehaviour
{
	[SerializeField] private Transform _target;
	[SerializeField] private float _maintainDistance;
	private Transform _trans;

	public void Awake()
	{
		_trans = transform;
	}

	public void Update()
	{
		var camController = UnitySingleton<CameraManager>.Instance.CameraController;
		var orbitPoint = camController.GetFocalPoint();
		var cameraOrientVector = (camController.transform.position - orbitPoint);
		// Puts the camera _maintainDistance from the target, on the side the main camera orbits it.
		_trans.position = _target.position + cameraOrientVector.normalized * _maintainDistance;
		_trans.LookAt(_target);
	}
}
