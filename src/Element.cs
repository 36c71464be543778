using System;
using Object = UnityEngine.Object;
using EntityMenuSelectionHandler = System.Action<ModalEntityHydrator, Element>;
using PartMenuSelectionHandler = System.Action<ModalPartHydrator, Element>;
using CharInitMenuSelectionHandler = System.Action<ModalCharInitHydrator, Element>;
using UnityEngine;
using Type = System.Type;

/// <summary>
/// An element represents some increment of progress through the intended UI flow.  The idea is that 
/// you have a high level element, and following the UI flow there are narrower elements that result
/// in a specialized result.
/// </summary>
public abstract class Element
{
    public delegate void ClearDynamicDataHandler();

    /// <summary>
    /// A global reference to the currently selected element.
    /// </summary>
    internal static Element SelectedElement;

    /// <summary>
    /// The path on the filesystem of this element.  Unimportant for some elements which
    /// do not map to any particular swappable resource.
    /// </summary>
    internal string FilePath;

    /// <summary>
    /// A callback function, if specified, this is invoked when the dynamic data of this element is cleared.
    /// This means you are responsible for clearing Unity objects, reparenting stuff, etc. (as necessary).
    /// </summary>
    protected ClearDynamicDataHandler OnClearDynamicData;

    /// <summary>
    /// Set when DynamicData is read and cleared when it is assigned; IsDirty reports this flag.
    /// </summary>
    private bool _touched;
    protected GameObject _dynamicData;

    /// <summary>
    /// The name of the element to be displayed in UI elements, modal menus, etc.
    /// </summary>
    internal string DisplayName { get; set; }

    /// <summary>
    /// Indicates whether or not activating this element from a modal menu should close it.  Generally true, but false for
    /// some elements.
    /// </summary>
    internal virtual bool CloseMenuOnSelect
    {
        get { return true; }
    }

    /// <summary>
    /// Some elements can be represented in memory but not changed for any given user.  If
    /// this returns false it means we don't want to allow the "Save" action or other actions like it to be applied.
    /// </summary>
    internal virtual bool AllowEdit
    {
        get { return true; }
    }

    /// <summary>
    /// Performs the minimum cleanup necessary to allow this element to be unloaded.  The
    /// default behavior is to do nothing.
    /// </summary>
    internal virtual void ClearUnityConnections()
    {
    }

    /// <summary>
    /// Selects this element, and loads its in-memory representation.  Optionally a callback can be supplied which will be
    /// invoked once loading completes.  Invoking this method may cause existing in-memory representations to be discarded.
    /// </summary>
    internal abstract void Select(Action<Element> elementLoadCompleteCallback);

    /// <summary>
    /// If overridden, allows changes made to an element to be written to the file as found by the FilePath property.  Depending on the
    /// type of the element, these actions may be destructive and there may not be a way to "undo" the operation.
    /// </summary>
    internal abstract void ApplyChanges();

    /// <summary>
    /// Constructs a new Element from the given path and with the given Display Name.  The optional cleanup handler is
    /// invoked whenever the dynamic data is cleared.
    /// </summary>
    protected Element(string path, string displayName, ClearDynamicDataHandler clearDynamicData)
    {
        FilePath = path;
        DisplayName = displayName;
        OnClearDynamicData = clearDynamicData;
    }

    /// <summary>
    /// One or more scene objects that were brought in as the result of the invocation of Select and assumed control over
    /// by some subinterface.
    /// </summary>
    internal GameObject DynamicData
    {
        // Even a plain read through this getter marks the element dirty.
        get
        {
            _touched = true;
            return _dynamicData;
        }
        set
        {
            // Assigning new data, including null, resets the dirty flag.
            _touched = false;
            _dynamicData = value;
        }
    }

    /// <summary>
    /// Returns whether or not this element has caused changes to the DynamicData.
    /// </summary>
    internal bool IsDirty
    {
        get { return _touched; }
    }


    /// <summary>
    /// Given an entity hydrator, this method is responsible for making the necessary assignments to its widgets
    /// so that it may properly represent the element state.
    /// </summary>
    internal virtual void PopuplateControlsOfHydrator(EntityHydrator hydrator)
    {
        hydrator.NameLabel.text = string.Format("{0}", DisplayName);
        hydrator.NameLabel.color = Color.white;
    }

    internal virtual void PopuplateControlsOfHydrator(ModalEntityHydrator hydrator)
    {
        hydrator.NameLabel.text = string.Format("{0}", DisplayName);
        hydrator.NameLabel.color = Color.white;
    }

	internal virtual void PopuplateControlsOfHydrator(ModalPartHydrator hydrator)
    {
        hydrator.NameLabel.text = string.Format("{0}", DisplayName);
        hydrator.NameLabel.color = Color.white;
    }

    internal virtual void PopuplateControlsOfHydrator(ModalCharInitHydrator hydrator)
	{
        hydrator.NameLabel.text = string.Format("{0}", DisplayName);
        hydrator.NameLabel.color = Color.white;
	}
    
    /// <summary>
    /// If overridden clears out whatever changes were made by the Select method.  The default implementation
    /// clears DynamicData and invokes the cleanup handler, if specified.
    /// </summary>
    internal virtual void ClearDynamicData()
    {
        // DynamicData is cleared before the handler runs, so the handler cannot reach the old
        // object through this property.
        DynamicData = null;
        if (OnClearDynamicData != null)
        {
            OnClearDynamicData();
        }
    }
}
