/*
 * Swaps Target's sprite between Normal, Hover and Pressed in response to hover and press events,
 * optionally making it pixel perfect after each swap. Events are ignored while the component is
 * disabled, and enabling it resets the sprite to Normal.
 */
using System;
using UnityEngine;

/// <summary>
/// Changes a UISprite's "spriteName" based on the button state. Also can keep trimmed
/// UISprites pixel perfect.
/// </summary>
public class UIButtonSprites : MonoBehaviour
{
    public UISprite Target;
    public UIAtlas Atlas;
    public String Normal;
    public String Hover;
    public String Pressed;
    public Boolean MakePixelPerfect = true;

    public void OnHover(bool isOver) {
        if (this.enabled) {
            Target.spriteName = isOver ? Hover : Normal;

            if (MakePixelPerfect) {
                Target.MakePixelPerfect();
            }
        }
    }

    public void OnPress(bool isDown) {
        if (this.enabled) {
            // Releasing returns to Normal even while the pointer is still over the button, until
            // the next hover event.
            Target.spriteName = isDown ? Pressed : Normal;

            if (MakePixelPerfect) {
                Target.MakePixelPerfect();
            }
        }
    }

    public void OnEnable() {
        Target.spriteName = Normal;

        if (MakePixelPerfect) {
            Target.MakePixelPerfect();
        }
    }
}
