/*
 * A single texture slot widget. Hovering toggles a highlight sprite. Hydrate sets the label and
 * texture and scales the preview to fit the widget's original size while keeping the texture's
 * aspect ratio.
 */
using UnityEngine;
public class TextureDrop : MonoBehaviour 
{
    public UILabel NameLabel; 
    public UITexture CurrentTexture;

    public UISprite HighlightSprite;

    bool _wasOver;
    bool _isInit;
    int _maxWidth, _maxHeight;

    /// <summary>
    /// The first size of the UITexture is kept as the bounding box, since Hydrate overwrites width
    /// and height afterwards.
    /// </summary>
    void CheckInit()
    {
        if (_isInit)
            return;

        _isInit = true;

        _maxWidth = CurrentTexture.width;
        _maxHeight = CurrentTexture.height;
    }

    public void OnHover(bool isOver)
    {
        // The sprite is toggled only when the hover state changes.
        if (isOver != _wasOver)
        {
            _wasOver = isOver;

            HighlightSprite.enabled = isOver;
        }
    }

    internal void Hydrate(string label, Texture2D currentTexture)
    {
        CheckInit();

        NameLabel.text = label;

        CurrentTexture.mainTexture = currentTexture;

        // size the texture up to its max (otherwise we'd be viewing it at its raw, small size)
        if (currentTexture.width >= currentTexture.height)
        {
            var aspect = (float)currentTexture.height / currentTexture.width;
            int newHeight = Mathf.FloorToInt(aspect * _maxWidth);
            CurrentTexture.width = _maxWidth;
            CurrentTexture.height = newHeight;
        }
        else
        {
            var aspect = (float)currentTexture.width / currentTexture.height;
            int newWidth = Mathf.FloorToInt(aspect * _maxHeight);
            CurrentTexture.height = _maxHeight;
            CurrentTexture.width = newWidth;
        }
    }
}
