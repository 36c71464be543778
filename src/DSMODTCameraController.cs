/*
 * Base for the editor camera controllers. It records mouse button and wheel state each frame for
 * subclasses, and keeps a focus point that subclasses apply in their own Refocus.
 */
using UnityEngine;

public abstract class DSMODTCameraController : MonoBehaviour
{
	protected bool IsLmbDown { get; private set; }
	protected bool IsMmbDown { get; private set; }
	protected bool IsRmbDown { get; private set; }
	protected float WheelDelta { get; private set; }
	
	internal float MouseSensitivity = 1.0f;
	
	protected Vector3 _lastFocus = Vector3.zero;
	
	internal void FocusOn(Renderer rend)
	{
		// A null renderer leaves the stored focus unchanged.
		if (rend == null) return;
		
		_lastFocus = rend.bounds.center;
		Refocus();
	}
	
	internal void FocusOn(Transform trans)
	{
		_lastFocus = trans.position;
		Refocus();
	}
	
	internal abstract void Refocus();
	internal abstract Vector3 GetFocalPoint();
	
	public virtual void LateUpdate()
	{
		// Reset every frame, so a scroll counts for one frame only.
		WheelDelta = 0;
		if (UICamera.hoveredObject == null)
		{
			// Unity numbers mouse buttons 0 for left, 1 for right and 2 for middle.
			if (Input.GetMouseButtonDown(0)) IsLmbDown = true;
			if (Input.GetMouseButtonDown(2)) IsMmbDown = true;
			if (Input.GetMouseButtonDown(1)) IsRmbDown = true;
		    WheelDelta = Input.GetAxis("Mouse ScrollWheel");
		}
		
		// Presses only register away from the UI, but releases register anywhere, so a drag that
		// starts in the viewport lasts until the button is lifted.
		if (!Input.GetMouseButton(0)) IsLmbDown = false;
		if (!Input.GetMouseButton(2)) IsMmbDown = false;
		if (!Input.GetMouseButton(1)) IsRmbDown = false;
	}
}
