/*
 * Keeps a normalized slider and a controller's playback speed in sync, mapping slider 0..1
 * linearly onto _minValue.._maxValue in both directions.
 */
using UnityEngine;

public class AnimationSpeedSlider : MonoBehaviour
{
	[SerializeField] private UISlider _slider;
	[SerializeField] private float _minValue;
	[SerializeField] private float _maxValue;
	[SerializeField] private AnimationControllerRouter _controllerRouter;

	private float _lastSpeed;

	public void Awake()
	{
		EventDelegate.Add(_slider.onChange, HandleSliderChange);
	}

	public void OnDestroy()
	{
		EventDelegate.Remove(_slider.onChange, HandleSliderChange);
	}

	public void LateUpdate()
	{
		// The slider is rewritten only when the speed has changed since the last frame; for
		// example, min 0, max 2 and speed 1 give a slider value of 0.5.
		if (_lastSpeed != _controllerRouter.Controller.PlaybackSpeed)
		{
			_lastSpeed = _controllerRouter.Controller.PlaybackSpeed;
			float range = _maxValue - _minValue;
			_slider.value = (_controllerRouter.Controller.PlaybackSpeed - _minValue) / range;
		}
	}

	private void HandleSliderChange()
	{
		float range = _maxValue - _minValue;
		_controllerRouter.Controller.PlaybackSpeed = _minValue + (_slider.value * range);
	}
}
