/*
 * Shows the text of each Feedback message in Label and flashes it from red to white. It clears the
 * label once FeedbackTimeout seconds pass without a new message.
 */
using UnityEngine;
using com.ootii.Messages;

public class FeedbackListener : MonoBehaviour
{
	public UILabel Label;
	public float FeedbackTimeout;

	private float _lastMessageTime;
	private TweenColor _labelTween;

	public void Awake() {
		MessageDispatcher.AddListener("Feedback", HandleFeedback);
	}

	public void OnDestroy() {
		MessageDispatcher.RemoveListener("Feedback", HandleFeedback);
	}

	public void Update()
	{
		if (Label.text != string.Empty && Time.time - _lastMessageTime >= FeedbackTimeout)
		{
			Label.text = string.Empty;
		}
	}

	private void HandleFeedback(IMessage m) {
		string text = m.Data as string;
		// A message without string data keeps the current text but still restarts the timeout and
		// the flash.
		if (text != null)
			Label.text = text;

		_lastMessageTime = Time.time;

		// The color tween is added on the first message and then reused. ResetToBeginning lets
		// each new message replay the full flash.
		if (_labelTween == null)
		{
			_labelTween = Label.gameObject.AddComponent<TweenColor>();
			_labelTween.duration = 0.5f;
			_labelTween.from = Color.red;
			_labelTween.to = Color.white;
		}
		_labelTween.ResetToBeginning();
		_labelTween.PlayForward();
	}
}
