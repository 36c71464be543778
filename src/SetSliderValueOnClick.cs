/*
 * On click, sets the slider to a fixed value chosen in the inspector.
 */
using UnityEngine;

public class SetSliderValueOnClick : MonoBehaviour
{
    [SerializeField]
    private UISlider _slider;
    
    [SerializeField]
    private float _value;
    
    // Hooked up later in live graph
    #region NGUI Event Spawned
    public void OnClick()
    {
        _slider.value = _value;
    }
    #endregion
}
