/*
 * Each frame, shows Target while the controller reports at least one animation and hides it
 * otherwise, calling SetActive only when the state has to change.
 */
using System.Linq;

using UnityEngine;

public class VisibleIfAnimationsAvailable : MonoBehaviour
{
    // Population from CK
    public AnimationListController Controller;
    public GameObject Target;

    public void Update()
    {
        if ( Controller.AnimationCount == 0)
        {
            if (Target.activeSelf == true)
                Target.SetActive( false);
        }
        else
        if ( Controller.AnimationCount != 0)
        {
            if (Target.activeSelf == false)
                Target.SetActive(true);
        }
    }
}
