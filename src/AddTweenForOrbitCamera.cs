/*
 * Plays the main camera's tweens forward when the right menu opens and backward when it closes;
 * the tweens are gathered once in Awake.
 */
using UnityEngine;

public class AddTweenForOrbitCamera : MonoBehaviour
{
    [SerializeField]
    MenusFSM _fsm;

    UITweener[] _tweens;

    public void Awake()
    {
        _fsm.OnRightMenuMove += HandleRightMenuMove;

        _tweens = Camera.main.GetComponents<UITweener>();
    }

    void HandleRightMenuMove(bool open)
    {
        for (int i = 0; i < _tweens.Length; ++i)
            _tweens[i].Play(open);
    }
}
