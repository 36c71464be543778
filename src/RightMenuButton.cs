/*
 * Toggles the right-hand menu through MenusFSM: closes it when open and opens it otherwise.
 */
using UnityEngine;

public class RightMenuButton:MonoBehaviour
{
	[SerializeField] private MenusFSM _menusFsm;

	public void OnClick()
	{
		if (_menusFsm.IsRightMenuOpen())
		{
			_menusFsm.CloseRightMenu();
		}
		else
		{
			_menusFsm.OpenRightMenu();
		}
	}
}
