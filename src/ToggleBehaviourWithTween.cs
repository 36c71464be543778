using UnityEngine;

/// <summary>
/// Tween based. Enables one monobehaviour or the other. Used mainly with
/// TweenButton.cs; see it's documentation or usage from "OptionsWindow.prefab"
/// </summary>
public class ToggleBehaviourWithTween : MonoBehaviour
{
    public UITweener Tween;
    public MonoBehaviour ForwardEnabledBehaviour;
    public MonoBehaviour ReverseEnabledBehaviour;

    public void Update()
    {
        // The sign of amountPerDelta gives the current tween direction. When it is zero, nothing
        // changes.
        if (Tween.amountPerDelta > 0)
        {
            // We are tween forward.
            if (!ForwardEnabledBehaviour.enabled)
            {
                ForwardEnabledBehaviour.enabled = true;
                ReverseEnabledBehaviour.enabled = false;
            }
        } else if (Tween.amountPerDelta < 0)
        {
            // We are tween backward.
            if (ForwardEnabledBehaviour.enabled)
            {
                ForwardEnabledBehaviour.enabled = false;
                ReverseEnabledBehaviour.enabled = true;
            }
        }
    }
} // End of Class
