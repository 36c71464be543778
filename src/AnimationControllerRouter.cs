/*
 * Holds an inspector-set AnimationListController for other scripts to reach.
 */
using UnityEngine;

public class AnimationControllerRouter : MonoBehaviour
{
	[SerializeField]
	internal AnimationListController Controller;
}
