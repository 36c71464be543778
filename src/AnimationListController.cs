/*
 * Keeps a view dropdown and an edit dropdown listing the keys of one UnityAnimation, and controls
 * which entry plays. PopulateAnimationList fills both lists and plays the first entry. Dropdown
 * selections and the next, previous, named and stop calls all reach PlayAnimationIndex when they
 * act; it selects the index in both dropdowns and passes the parsed id to the animation.
 * _currentIndex is the state these paths share, with -1 meaning nothing is playing. The play, step
 * and stop methods use the animation without a null check, so PopulateAnimationList must first
 * have loaded a non-null one.
 */
using UnityEngine;

public class AnimationListController : MonoBehaviour
{
    /// <summary>
    /// Values are cast to int and passed straight to UnityAnimation.StepAnimation, so Forward sends
    /// +1 and Backward sends -1.
    /// </summary>
    internal enum StepDirection
    {
        Forward = 1,
        Backward = -1
    }

    /// <summary>
    /// With no animation loaded, reads give 1.0 and writes are dropped.
    /// </summary>
    internal float PlaybackSpeed
    {
        get
        {
            if (_currentAnimation == null)
                return 1.0f;

            return _currentAnimation.PlaybackSpeed;
        }

        set
        {
            if (_currentAnimation == null)
                return;

            _currentAnimation.PlaybackSpeed = value;
        }
    }

    /// <summary>
    /// False after Clear, and set true once PopulateAnimationList has loaded a non-null animation,
    /// even one with no entries.
    /// </summary>
    internal bool Ready = false;

    #region Properties

    public int AnimationCount
    {
        get
        {
            if (_currentAnimation != null)
                return _currentAnimation.Animations.Count;

            return 0;
        }
    }

	#endregion

    #region Behavior

    public ScrollablePopupList ViewAnimationListDropdown;
    public ScrollablePopupList EditAnimationListDropdown;

    UnityAnimation _currentAnimation = null;
    bool _ignoreViewDropdownSelects = false;
    bool _ignoreEditDropdownSelects = false;

    /// <summary>
    /// Position in both dropdowns of the playing entry; -1 means none.
    /// </summary>
    int _currentIndex = -1;

    #endregion

    #region Member Functions

    void Clear()
    {
        ViewAnimationListDropdown.Clear();
        EditAnimationListDropdown.Clear();

        _currentAnimation = null;
        _currentIndex = -1;
        Ready = false;
    }

    internal void PopulateAnimationList(UnityAnimation anim)
    {
        // Populating again with the same instance does nothing, so the lists are not rebuilt and
        // playback keeps its current entry.
        if (anim == _currentAnimation)
            return;

        Clear();

        // A null animation leaves both lists empty and Ready false.
        if (anim == null)
            return;

        _currentAnimation = anim;

        foreach (var i in anim.Animations)
        {
            ViewAnimationListDropdown.AddItem(i.Key.ToString());
            EditAnimationListDropdown.AddItem(i.Key.ToString());
        }

        ViewAnimationListDropdown.GenerateUI(0);
        EditAnimationListDropdown.GenerateUI(0);

        // The first entry starts playing as soon as the lists are built.
        if (_currentAnimation.Animations.Count > 0)
        {
            PlayAnimationIndex(0);
        }

        Ready = true;
    }

    public void Awake()
    {
        ViewAnimationListDropdown.OnSelect += HandleViewDropdownSelect;
        EditAnimationListDropdown.OnSelect += HandleEditDropdownSelect;
    }

    void HandleViewDropdownSelect(string item, int index)
    {
        // The flag is set around the call, so a select from this same dropdown that arrives while
        // PlayAnimationIndex runs is ignored instead of re-entering it.
        if (_ignoreViewDropdownSelects == false)
        {
            _ignoreViewDropdownSelects = true;
            PlayAnimationIndex(index);
            _ignoreViewDropdownSelects = false;
        }
    }

    void HandleEditDropdownSelect(string item, int index)
    {
        if (_ignoreEditDropdownSelects == false)
        {
            _ignoreEditDropdownSelects = true;
            PlayAnimationIndex(index);
            _ignoreEditDropdownSelects = false;
        }
    }

    void PlayAnimationIndex(int index)
    {
        if (_currentAnimation.Animations.Count == 0)
        {
            Debug.Log("Setting empty animation index to -1");
            _currentIndex = -1;
            return;
        }

        Debug.Log(string.Format("Setting animation index to {0}", index));

        ViewAnimationListDropdown.ScrollToIndex(index);
        ViewAnimationListDropdown.SimulateSelect(index);

        EditAnimationListDropdown.ScrollToIndex(index);
        EditAnimationListDropdown.SimulateSelect(index);

		_currentIndex = index;
        // Index -1 stops playback: the dropdowns show no selection and the animation is no longer
        // stepped each frame.
        _currentAnimation.enabled = _currentIndex != -1;
        // The id is read back from the view dropdown's text at the index, which
        // PopulateAnimationList filled from each key's ToString, so that text must parse as an
        // int.
        if (_currentIndex != -1)
            _currentAnimation.SetActiveAnimation(int.Parse(ViewAnimationListDropdown.GetValueAt( _currentIndex)) , true);
    }

    internal bool HasAnimId(string animId)
    {
        // Answers from the view dropdown's stored key strings, not from the animation itself.
        return ViewAnimationListDropdown.HasValue(animId);
    }

    internal void PlayAnimation(string animId)
    {
		if (_currentAnimation.Animations.Count == 0)
            return;

        // An id that is not in the list gives -1 and is ignored, leaving the current entry
        // playing.
        int index = ViewAnimationListDropdown.GetIndexOf(animId);
        if (index == -1)
            return;

        _currentIndex = index;
        PlayCurrentAnimation();
    }

    internal void PlayCurrentAnimation()
    {
		PlayAnimationIndex( _currentIndex);
	}

	internal void PlayNextAnimation()
    {
		if (_currentAnimation.Animations.Count == 0)
            return;
        
		// Wraps to the start: with 3 entries, index 2 becomes (2+1)%3 = 0, and a stopped index of
		// -1 becomes 0.
		_currentIndex = ( _currentIndex + 1) % _currentAnimation.Animations.Count;
        PlayCurrentAnimation();
    }

    internal void PlayPrevAnimation()
    {
		if (_currentAnimation.Animations.Count == 0)
            return;
        
		_currentIndex--;
        // Wraps to the end: with 3 entries, index 0 becomes -1 and is reset to 2; a stopped index
        // of -1 becomes -2 and is also reset to 2.
        if (_currentIndex < 0)
		{
			_currentIndex = _currentAnimation.Animations.Count - 1;
		}
        PlayCurrentAnimation();
    }

    internal void StopAnimation()
    {
        PlayAnimationIndex(-1);
    }

    #endregion

    internal void StepAnimation( StepDirection direction)
    {
        _currentAnimation.StepAnimation( (int)direction);
    }
}
