/*
 * Button click handler that asks the router's current controller to play its previous animation.
 */
using System.Linq;

using UnityEngine;


public class PrevAnimationButton : MonoBehaviour
{
    // Populate from toolkit
	public AnimationControllerRouter Controller;

    public void OnClick()
    {
        Controller.Controller.PlayPrevAnimation();
    }
}
