/*
 * Toggles the left menu through MenusFSM: closes it when open, otherwise opens it.
 */
using UnityEngine;

public class LeftMenuButton : MonoBehaviour
{
    [SerializeField] private MenusFSM _menusFsm;

    public void OnClick()
    {
        if (_menusFsm.IsLeftMenuOpen())
        {
            _menusFsm.CloseLeftMenu();
        }
        else
        {
            _menusFsm.OpenLeftMenu();
        }
    }
}
