using UnityEngine;

/// <summary>
/// An element that reflects tangible items in the game.
/// </summary>
public abstract class ConcreteElement : Element
{
    /// <summary>
    /// Subclasses supply the path, the display name and an optional cleanup handler.
    /// </summary>
    internal ConcreteElement(string path, string displayName, ClearDynamicDataHandler clearDynamicData) : base(path, displayName, clearDynamicData) { }

    /// <summary>
    /// Copies files relating to an element into a mod merge directory for the currently selected user.
    /// customName will be used to name files relating to an element with name replacement semantics applied according to
    /// an element type.
    /// </summary>
    internal abstract void ExtractFiles(string customName);
}
