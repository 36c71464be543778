/*
 * Keeps four tweened menus as a state machine in which each state opens one menu and closes the
 * rest, and Closed closes them all. Whether a menu is open is read from its tween direction, and
 * every open or close raises that menu's event. Workspace mode messages open the View or Edit
 * menu. While the left or right menu is open, a mode change only records which mode menu to reopen
 * when that side menu closes. Start forces Closed before entering the configured start state.
 */
using com.ootii.Messages;
using UnityEngine;

public class MenusFSM : MonoBehaviour
{
    /// <summary>
    /// Receives true when a menu starts opening and false when it starts closing.
    /// </summary>
    internal delegate void MenuMoveHandler(bool open);

    internal event MenuMoveHandler OnLeftMenuMove;

    internal event MenuMoveHandler OnRightMenuMove;

    internal event MenuMoveHandler OnViewMenuMove;

    internal event MenuMoveHandler OnEditMenuMove;

    /// <summary>
    /// Each state names the single open menu; Closed means none is open.
    /// </summary>
    private enum State
    {
        Closed,
        LeftOpen,
        RightOpen,
        ViewOpen,
        EditOpen,
    }

    private enum Menu
    {
        Left,
        Right,
        View,
        Edit,
    }

    /// <summary>
    /// State entered in Start, after everything has been forced closed.
    /// </summary>
    [SerializeField]
    State _startState;

    [SerializeField]
    private UITweener _leftMenuTween;

    [SerializeField]
    private UITweener _rightMenuTween;

    [SerializeField]
    private UITweener _viewMenuTween;

    [SerializeField]
    private UITweener _editMenuTween;

    private State _currentState;

    /// <summary>
    /// Set when a side menu covers the View or Edit menu; _hiddenModeMenu says which of the two to
    /// reopen.
    /// </summary>
    private bool _hasHiddenModeMenu;

    private Menu _hiddenModeMenu;

    public void Awake()
    {
        MessageDispatcher.AddListener("ElementModeChanged", HandleElementModeChanged);
    }

    public void OnDestroy()
    {
        MessageDispatcher.RemoveListener("ElementModeChanged", HandleElementModeChanged);
    }

    public void Start()
    {
        // Force is needed because _currentState starts as Closed, the enum default. Without it the
        // call would return early, without closing tweens or clearing the hidden menu.
        SetStateInternal(State.Closed, true);
        SetStateInternal(_startState, false);
    }

    internal void CloseAllMenus()
    {
        SetStateInternal(State.Closed);
    }

    internal bool IsLeftMenuOpen()
    {
        return IsOpen(Menu.Left);
    }

    internal void OpenLeftMenu()
    {
        SetStateInternal(State.LeftOpen);
    }

    internal void CloseLeftMenu()
    {
        // If a covered mode menu exists, reopening it also closes the left menu; otherwise every
        // menu closes.
        if (!RestoreHiddenMenu())
        {
            SetStateInternal(State.Closed);
        }
    }


    internal bool IsRightMenuOpen()
    {
        return IsOpen(Menu.Right);
    }

    internal void OpenRightMenu()
    {
        SetStateInternal(State.RightOpen);
    }

    internal void CloseRightMenu()
    {
        // Same restore-or-close rule as CloseLeftMenu.
        if (!RestoreHiddenMenu())
        {
            SetStateInternal(State.Closed);
        }
    }

    /// <summary>
    /// Follows workspace mode changes: View and Edit open their menu and None closes it. While a
    /// side menu is open it stays open, and only the menu reopened on its close is updated.
    /// </summary>
    private void HandleElementModeChanged(IMessage m)
    {
        switch (UnitySingleton<Workspace>.Instance.Mode)
        {
            case Workspace.ElementMode.None:
            {
                if (_currentState == State.LeftOpen || _currentState == State.RightOpen)
                {
                    // Mode None while a side menu is open forgets any covered menu, so closing the
                    // side menu then closes everything.
                    ClearHiddenMenu();
                }
                else
                {
                    SetStateInternal(State.Closed);
                }
                break;
            }
            case Workspace.ElementMode.View:
            {
                if (_currentState == State.LeftOpen || _currentState == State.RightOpen)
                {
                    // The side state is passed as the next state and the mode state as the
                    // previous one. This records the mode menu as if the side menu had opened over
                    // it.
                    StoreHiddenMenu(_currentState, State.ViewOpen);
                }
                else
                {
                    SetStateInternal(State.ViewOpen);
                }
                break;
            }
            case Workspace.ElementMode.Edit:
            {
                if (_currentState == State.LeftOpen || _currentState == State.RightOpen)
                {
                    StoreHiddenMenu(_currentState, State.EditOpen);
                }
                else
                {
                    SetStateInternal(State.EditOpen);
                }
                break;
            }
        }
    }

    private void ClearHiddenMenu()
    {
        _hasHiddenModeMenu = false;
    }

    /// <summary>
    /// Going to Left or Right from View or Edit stores that mode menu, and going to Closed, View or
    /// Edit forgets it. Going between the two sides, or from Closed, keeps any earlier record. So
    /// View, then Left, then Right still reopens View when Right closes.
    /// </summary>
    private void StoreHiddenMenu(State nextState, State prevState)
    {
        switch (nextState)
        {
            case State.Closed:
            case State.ViewOpen:
            case State.EditOpen:
            {
                ClearHiddenMenu();
                break;
            }
            case State.LeftOpen:
            case State.RightOpen:
            {
                if (prevState == State.ViewOpen)
                {
                    _hasHiddenModeMenu = true;
                    _hiddenModeMenu = Menu.View;
                }
                else if (prevState == State.EditOpen)
                {
                    _hasHiddenModeMenu = true;
                    _hiddenModeMenu = Menu.Edit;
                }
                break;
            }
        }
    }

    /// <summary>
    /// Reopens the stored mode menu and clears the record; returns whether there was one to
    /// restore.
    /// </summary>
    private bool RestoreHiddenMenu()
    {
        bool result = false;
        if (_hasHiddenModeMenu)
        {
            result = true;
            _hasHiddenModeMenu = false;
            switch (_hiddenModeMenu)
            {
                case Menu.View:
                {
                    SetStateInternal(State.ViewOpen);
                    break;
                }
                case Menu.Edit:
                {
                    SetStateInternal(State.EditOpen);
                    break;
                }
            }
        }

        return result;
    }

    private void SetStateInternal(State state, bool force = false)
    {
        // A request for the current state does nothing unless forced.
        if (state == _currentState && !force)
        {
            return;
        }

        // Has to run before _currentState changes, since it compares against the state being left.
        StoreHiddenMenu(state, _currentState);

        _currentState = state;

        OpenAndCloseMenusForState(state);
    }

    /// <summary>
    /// Each case opens its own menu and closes the other three. It checks first, so tweens play and
    /// events fire only for menus whose direction changes.
    /// </summary>
    private void OpenAndCloseMenusForState(State state)
    {
        switch (state)
        {
            case State.Closed:
            {
                // Close all menus
                if (IsOpen(Menu.Left))
                {
                    Close(Menu.Left);
                }

                if (IsOpen(Menu.Right))
                {
                    Close(Menu.Right);
                }

                if (IsOpen(Menu.View))
                {
                    Close(Menu.View);
                }

                if (IsOpen(Menu.Edit))
                {
                    Close(Menu.Edit);
                }
                break;
            }
            case State.LeftOpen:
            {
                if (!IsOpen(Menu.Left))
                {
                    Open(Menu.Left);
                }

                if (IsOpen(Menu.Right))
                {
                    Close(Menu.Right);
                }

                if (IsOpen(Menu.View))
                {
                    Close(Menu.View);
                }

                if (IsOpen(Menu.Edit))
                {
                    Close(Menu.Edit);
                }
                break;
            }
            case State.RightOpen:
            {
                if (IsOpen(Menu.Left))
                {
                    Close(Menu.Left);
                }

                if (!IsOpen(Menu.Right))
                {
                    Open(Menu.Right);
                }

                if (IsOpen(Menu.View))
                {
                    Close(Menu.View);
                }

                if (IsOpen(Menu.Edit))
                {
                    Close(Menu.Edit);
                }
                break;
            }
            case State.ViewOpen:
            {
                if (IsOpen(Menu.Left))
                {
                    Close(Menu.Left);
                }

                if (IsOpen(Menu.Right))
                {
                    Close(Menu.Right);
                }

                if (!IsOpen(Menu.View))
                {
                    Open(Menu.View);
                }

                if (IsOpen(Menu.Edit))
                {
                    Close(Menu.Edit);
                }
                break;
            }
            case State.EditOpen:
            {
                if (IsOpen(Menu.Left))
                {
                    Close(Menu.Left);
                }

                if (IsOpen(Menu.Right))
                {
                    Close(Menu.Right);
                }

                if (IsOpen(Menu.View))
                {
                    Close(Menu.View);
                }

                if (!IsOpen(Menu.Edit))
                {
                    Open(Menu.Edit);
                }
                break;
            }
        }
    }

    /// <summary>
    /// A menu counts as open while its tween direction is Forward, so a menu still animating open
    /// already counts.
    /// </summary>
    private bool IsOpen(Menu menu)
    {
        switch (menu)
        {
            case Menu.Left:
                return _leftMenuTween.direction == AnimationOrTween.Direction.Forward;
            case Menu.Right:
                return _rightMenuTween.direction == AnimationOrTween.Direction.Forward;
            case Menu.View:
                return _viewMenuTween.direction == AnimationOrTween.Direction.Forward;
            case Menu.Edit:
                return _editMenuTween.direction == AnimationOrTween.Direction.Forward;
            default:
                return false;
        }
    }

    /// <summary>
    /// Plays the tween forward and raises the menu's event with true when it has subscribers.
    /// </summary>
    private void Open(Menu menu)
    {
        switch (menu)
        {
            case Menu.Left:
            {
                _leftMenuTween.Play(true);
                if (OnLeftMenuMove != null)
                {
                    OnLeftMenuMove(true);
                }
                break;
            }
            case Menu.Right:
            {
                _rightMenuTween.Play(true);
                if (OnRightMenuMove != null)
                {
                    OnRightMenuMove(true);
                }
                break;
            }
            case Menu.View:
            {
                _viewMenuTween.Play(true);
                if (OnViewMenuMove != null)
                {
                    OnViewMenuMove(true);
                }
                break;
            }
            case Menu.Edit:
            {
                _editMenuTween.Play(true);
                if (OnEditMenuMove != null)
                {
                    OnEditMenuMove(true);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Plays the tween backward and raises the menu's event with false when it has subscribers.
    /// </summary>
    private void Close(Menu menu)
    {
        switch (menu)
        {
            case Menu.Left:
            {
                _leftMenuTween.Play(false);
                if (OnLeftMenuMove != null)
                {
                    OnLeftMenuMove(false);
                }
                break;
            }
            case Menu.Right:
            {
                _rightMenuTween.Play(false);
                if (OnRightMenuMove != null)
                {
                    OnRightMenuMove(false);
                }
                break;
            }
            case Menu.View:
            {
                _viewMenuTween.Play(false);
                if (OnViewMenuMove != null)
                {
                    OnViewMenuMove(false);
                }
                break;
            }
            case Menu.Edit:
            {
                _editMenuTween.Play(false);
                if (OnEditMenuMove != null)
                {
                    OnEditMenuMove(false);
                }
                break;
            }
        }
    }
}
