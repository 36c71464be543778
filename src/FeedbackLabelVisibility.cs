using UnityEngine;

/// <summary>
/// By giving this script to the same gameObject as the feedback feedback label, the position of the label will be moved off screen
/// when it has no data.  
/// </summary>
public class FeedbackLabelVisibility : MonoBehaviour
{
	public Vector3 RelativeMovement;
	public UILabel WatchLabel;

	private Vector3 _originalPos;
	private bool _active;
	private TweenPosition _tween;

	public void Awake()
	{
		_originalPos = transform.localPosition;
	}

	public void Update()
	{
		// _active keeps the tween from restarting each frame; it plays only when emptiness
		// changes.
		if (_active && WatchLabel.text == string.Empty)
		{
			Tween(false);
		}
		else if (!_active && WatchLabel.text != string.Empty)
		{
			Tween(true);
		}
	}

	private void Tween(bool forward)
	{
		_active = forward;

		// The tween is created once with the position from Awake, so later moves to the object are
		// not picked up.
		if (_tween == null)
		{
			_tween = gameObject.AddComponent<TweenPosition>();
			_tween.duration = 0.2f;
			_tween.from = _originalPos;
			_tween.to = _originalPos + RelativeMovement;
		}

		_tween.Play(forward);
	}
}
