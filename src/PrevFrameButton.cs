/*
 * Click handler that passes StepDirection.Backward, value -1, to the StepAnimation of the router's
 * current controller.
 */
using System.Linq;

using UnityEngine;


public class PrevFrameButton : MonoBehaviour
{
    // Populate from toolkit
    [SerializeField] private  AnimationControllerRouter _controllerRouter;

    public void OnClick()
    {
        _controllerRouter.Controller.StepAnimation( AnimationListController.StepDirection.Backward);
	}
}
