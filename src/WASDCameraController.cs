/*
 * Fly camera for the editor. While the right mouse button is held, it turns with the mouse and
 * moves a target transform with the camera buttons; every frame the camera copies the target's
 * position. Free mode rotates relative to the current orientation, while FPS mode writes Euler
 * angles with pitch kept within the limits.
 */
using UnityEngine;

public class WASDCameraController : DSMODTCameraController
{
    public Transform Target;
	public float WSpeed = 0.1f;
	public float ASpeed = 0.1f;
	public float SSpeed = 0.1f;
	public float DSpeed = 0.1f;
	public float UpSpeed = 0.1f;
	public float DownSpeed = 0.1f;
	public float IncreaseSpeedMultiplier = 2f;
	public float YMinLimit = -80;
	public float YMaxLimit = 80;
	
	private WASDMode _mode;
	internal WASDMode Mode
	{
		get { return _mode; }
		set 
		{
			// Keeps only the quaternion's y and w components, which describe a turn about the
			// vertical axis.
			if (value == WASDMode.FPS)
			{
				// Remove z and x rot when switching to FPS mode
				var rot = transform.rotation;
				rot.x = 0;
				rot.z = 0;
				transform.rotation = rot;
			}

			_mode = value;
		}
	}
	
	internal enum WASDMode
	{
		FPS,
		Free,
	}
	
    public void Awake()
    {
        this.MouseSensitivity = 4f;
    }

	// Local methods
	public void OnEnable()
	{
		Init();
	}
	
	internal override void Refocus()
	{
		// The target goes five units behind the focus along world back, and the camera moves there
		// and faces the focus.
		Target.position = _lastFocus + Vector3.back * 5f;
		transform.position = Target.position;
		transform.LookAt(_lastFocus);
	}
	
	internal override Vector3 GetFocalPoint()
	{
		return transform.TransformPoint(Vector3.forward);
	}
	
	public void Init()
	{
		// If no target, create one at current position
		if (!Target)
		{
			GameObject go = new GameObject("Camera Target (WASD)");
			Target = go.transform;
		}

        // The target starts at the camera, so enabling does not move the camera.
        Target.position = transform.position;
	}

	public override void LateUpdate()
	{
        base.LateUpdate();
        bool newLockState = Screen.lockCursor;

		if (IsRmbDown)
		{
            newLockState = true;

            float x = Input.GetAxis("Mouse X") * MouseSensitivity;
			float y = -Input.GetAxis("Mouse Y") * MouseSensitivity * (int)UnitySingleton<CameraManager>.Instance.YAxisFlipped;
			
			if (Mode == WASDMode.Free)
			{
				transform.Rotate(y, x, 0);
			}
			else
			{
				// FPS Mode
				var eulerRot = transform.localEulerAngles;
				x += eulerRot.y;
				y += eulerRot.x;
				
				// localEulerAngles gives pitch in 0..360, with upward pitches near 360. With
				// limits -80 and 80, 250 is below 280 and becomes -80, and 100 becomes 80.
				if (y >= 180 && y < YMinLimit + 360)
				{
					y = YMinLimit;
				}
				else if (y < 180 && y > YMaxLimit)
				{
					y = YMaxLimit;
				}
				
				transform.localEulerAngles = new Vector3(y, x, eulerRot.z);
			}
		
			// Holding the speed button multiplies each step by IncreaseSpeedMultiplier. Steps
			// apply once per frame, not scaled by time.
			float speedMultiplier = 1.0f * (Input.GetButton("Camera Increase Speed") ? IncreaseSpeedMultiplier : 1);
			// W wins over S, A over D and up over down when both are held.
			if (Input.GetButton("Camera W"))
			{
				Target.position += transform.forward * WSpeed * speedMultiplier;
			}
			else if (Input.GetButton("Camera S"))
			{
				Target.position -= transform.forward * SSpeed * speedMultiplier;
			}
			
			if (Input.GetButton("Camera A"))
			{
				Target.position -= transform.right * ASpeed * speedMultiplier;
			}
			else if (Input.GetButton("Camera D"))
			{
				Target.position += transform.right * DSpeed * speedMultiplier;
			}
			
			if (Input.GetButton("Camera Up"))
			{
				Target.position += transform.up * UpSpeed * speedMultiplier;
			}
			else if (Input.GetButton("Camera Down"))
			{
				Target.position -= transform.up * DownSpeed * speedMultiplier;
			}
		}
        else
        {
            newLockState = false;
        }

        Screen.lockCursor = newLockState;

        // Applied every frame, so the camera moves only through the target.
        transform.position = Target.position;
	}
}
