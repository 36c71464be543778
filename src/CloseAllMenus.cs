/*
 * On click, closes each listed menu whose tween last played forward (positive amountPerDelta) by
 * sending OnClick to that menu's button, as a user click would.
 */
using System;
using UnityEngine;

public class CloseAllMenus : MonoBehaviour 
{
    public MenuData[] Menus;

    // Hooked up later in live graph
    #region NGUI Event Spawned
    public void OnClick()
    {
        for (int i = 0; i < Menus.Length; ++i)
        {
            var data = Menus[i];
            if (data.Tween.amountPerDelta > 0)
                data.Button.SendMessage("OnClick");
        }
    }
    #endregion

    [Serializable]
    public class MenuData
    {
        public UITweener Tween;
        public GameObject Button;
    }
}
