/*
 * Button click handler that asks the router's current controller to play its next animation.
 */
using System.Linq;

using UnityEngine;


public class NextAnimationButton : MonoBehaviour
{
    // Populate from toolkit
	public AnimationControllerRouter Controller;

    public void OnClick()
    {
        Controller.Controller.PlayNextAnimation();
    }
}
