/*
OrbitCamera
Allows the camera to orbit around a target, MMB to pan, wheel to zoom.
Use by applying to a camera gameobject and setting its target to null.
*/
using UnityEngine;

public class EditorCameraController : DSMODTCameraController
{
	public Transform Target;
	public float StartingDistance = 5.0f;
	public float MaxDistance = 20;
	public float MinDistance = .6f;
	public float YMinLimit = -80;
	public float YMaxLimit = 80;
	public int ZoomRate = 40;
	public float PanSpeed = 0.3f;
	public float Tightness = 20.0f;
	public float ZoomDampening = 1.0f;
	
	public Vector3 targetOffset;
	public Vector3 targetRotate;
	
	/// <summary>
	/// _xDeg feeds the yaw and _yDeg the pitch of the desired rotation, in degrees.
	/// </summary>
	private float _xDeg = 0.0f;
	private float _yDeg = 0.0f;
	private float _currentDistance = 0f;
	
	/// <summary>
	/// Zoom target; _currentDistance eases toward it in LateUpdate.
	/// </summary>
	[SerializeField] internal float DesiredDistance = 0f;
	
	private Quaternion _currentRotation;
	private Quaternion _desiredRotation;
	private Quaternion _rotation;
	private Vector3 _position;
	
	/// <summary>
	/// Scales pan and zoom steps by the current distance and is recomputed at the end of each
	/// LateUpdate, so it is 0 until the first frame. Example: distance 5, limits 0.6 and 20 and
	/// ZoomDampening 1 give 5 / 19.4 ≈ 0.26.
	/// </summary>
	private float _dampening;
	
	public void Awake()
	{
		this.MouseSensitivity = 16f;
	}
	
	public void OnEnable()
	{
		Init();
	}	
	
	/// <summary>
	/// Resetting yaw and pitch to zero makes LateUpdate ease the camera toward looking along world
	/// forward at the new target position.
	/// </summary>
	internal override void Refocus()
	{
		Target.position = _lastFocus;
		_xDeg = 0; _yDeg = 0;
		_desiredRotation = Quaternion.identity;
	}
	
	/// <summary>
	/// Point one unit in front of the camera, in world space.
	/// </summary>
	internal override Vector3 GetFocalPoint()
	{
		return transform.TransformPoint(Vector3.forward);
	}

	public void Init()
	{
		//If there is no target, create a temporary target at 'distance'
		if (!Target)
		{
			GameObject go = new GameObject("Camera Target (Orbit)");
			Target = go.transform;
		}
		
		// The target is moved onto the camera's forward line at its current distance, so the
		// LookAt leaves the view direction unchanged.
		StartingDistance = Vector3.Distance(transform.position, Target.position);
		Target.position = transform.position + transform.forward * StartingDistance;
		transform.LookAt(Target);
		
		this._currentDistance = StartingDistance;
		this.DesiredDistance = StartingDistance;
		
		this._position = transform.position;
		this._rotation = transform.rotation;
		this._currentRotation = transform.rotation;
		this._desiredRotation = transform.rotation;
		
		// Vector3.Angle is unsigned, from 0 to 180, so yaw starts in -180..0 and pitch in 0..180.
		this._xDeg = -Vector3.Angle(Vector3.right, transform.right);
		this._yDeg = Vector3.Angle(Vector3.up, transform.up);
	}

	public override void LateUpdate()
	{
        base.LateUpdate();
        bool newLockState = Screen.lockCursor;

		// Right drag orbits and middle drag pans; right wins when both are held. With neither
		// held, the cursor is unlocked.
		if (IsRmbDown)
		{
            newLockState = true;

            this._xDeg += Input.GetAxis("Mouse X") * this.MouseSensitivity;
            // YAxisFlipped is cast to int and multiplies the vertical input, so its value sets the
            // pitch direction.
            this._yDeg -= Input.GetAxis("Mouse Y") * this.MouseSensitivity * (int)UnitySingleton<CameraManager>.Instance.YAxisFlipped;
			
			//Clamp the vertical axis for the orbit
			this._xDeg = ClampAngle(this._xDeg);
			this._yDeg = Mathf.Clamp(this._yDeg, YMinLimit, YMaxLimit);
		}
		else if (IsMmbDown)
		{
            newLockState = true;

			// Matching the target's rotation to the camera makes the local-space Translate move
			// along the camera's right. The second Translate moves along the camera's up in world
			// space.
			Target.rotation = transform.rotation;
			Target.Translate(Vector3.right * -Input.GetAxis("Mouse X") * PanSpeed * this._dampening);
			Target.Translate(transform.up * -Input.GetAxis("Mouse Y") * PanSpeed * this._dampening, Space.World);
		}
        else
        {
            newLockState = false;
        }

		if (WheelDelta != 0)
		{
			// Example: a wheel delta of 0.1 with ZoomRate 40 and dampening 0.26 moves the camera
			// 0.1 × 0.01 × 40 × 0.26 ≈ 0.01 closer, then the distance is clamped.
			DesiredDistance -= WheelDelta * 0.01f * ZoomRate * this._dampening;
			DesiredDistance = Mathf.Clamp(DesiredDistance, MinDistance, MaxDistance);
		}

        Screen.lockCursor = newLockState;

        float desiredPitch = this._yDeg;
        float desiredYaw = this._xDeg;
        float desiredRoll = 0;

        // The menu shift adds targetRotate to the angles and targetOffset to the view offset only
        // for this frame; the stored yaw and pitch stay unchanged.
        if (UnitySingleton<CameraManager>.Instance.EnableCameraShiftForMenu)
        {
            desiredPitch += targetRotate.x;
            desiredYaw += targetRotate.y;
            desiredRoll += targetRotate.z;
        }

        this._desiredRotation = Quaternion.Euler(desiredPitch, desiredYaw, desiredRoll);
		this._currentRotation = transform.rotation;
		
		// The factor is deltaTime × Tightness, about 0.33 at 60 fps with Tightness 20, so about a
		// third of the gap closes each frame. Lerp clamps factors above 1, which snaps the camera.
		this._rotation = Quaternion.Lerp(this._currentRotation, this._desiredRotation, Time.deltaTime * Tightness);
		transform.rotation = this._rotation;
		
		this._currentDistance = Mathf.Lerp(this._currentDistance, this.DesiredDistance, Time.deltaTime * Tightness);
		
		Vector3 modifiedOffsetVector = UnitySingleton<CameraManager>.Instance.EnableCameraShiftForMenu ? targetOffset : Vector3.zero;
		// The camera sits behind the target along its rotated forward, at the current distance.
		this._position = Target.position - (this._rotation * (Vector3.forward + modifiedOffsetVector) * this._currentDistance);
		transform.position = this._position;
		
		this._dampening = this._currentDistance / (this.MaxDistance - this.MinDistance) * this.ZoomDampening;
	}
	
	/// <summary>
	/// Wraps only once: -10 becomes 350 and 370 becomes 10.
	/// </summary>
	private static float ClampAngle(float angle)
	{
		if (angle < 0) angle += 360;
		
		if (angle > 360) angle -= 360;
		return angle;
	}
}
