/*
 * Holds a part's display data for the parts UI. It resolves an icon atlas and sprite from either
 * the weapon icon id or the gender-specific armour icon id, then pushes them onto a hydrator.
 * Loading, extraction and applying changes throw.
 */
using System;

public class PartElement : ConcreteElement
{
	internal override bool AllowEdit
	{
		get
		{
			return false;
		}
	}

	internal PartDisplayData DisplayData { get; private set; }

	internal UIAtlas Atlas { get; private set; }

	internal string SpriteName { get; private set; }

	internal PartElement (string fullPath, string displayName) : base (fullPath, displayName, null)
	{}

	internal void SetDisplayData (PartDisplayData displayData)
	{
		SetDisplayDataAndIconId (displayData, displayData.WeaponIconId);
	}

	internal void SetGender (CosplaySexToggle.GenderType gender, PartDisplayData displayData)
	{
		var iconId = gender == CosplaySexToggle.GenderType.Male ? displayData.MaleArmourIconId : displayData.FemaleArmourIconId;
		SetDisplayDataAndIconId (displayData, iconId);
	}

	private void SetDisplayDataAndIconId (PartDisplayData displayData, int iconId)
	{
		DisplayData = displayData;
		// CurrentIconId is written onto the passed display data object itself, so other holders of
		// that object see the chosen id.
		DisplayData.CurrentIconId = iconId;

		// An icon id of -1 falls back to the first icon; e.g. -1 uses Icons[0], while 7 uses
		// Icons[7].
		var iconData = UnitySingleton<PartsDollUiGraphics>.Instance.Icons [DisplayData.CurrentIconId == -1 ? 0 : DisplayData.CurrentIconId];
		Atlas = iconData.Atlas;
		SpriteName = iconData.SpriteName;
	}

	internal override void PopuplateControlsOfHydrator (ModalPartHydrator hydrator)
	{
		base.PopuplateControlsOfHydrator (hydrator);

		hydrator.IconSprite.atlas = Atlas;
		hydrator.IconSprite.spriteName = SpriteName;
	}

	internal override void Select (Action<Element> elementLoadCompleteCallback)
	{
		throw new NotImplementedException ();
	}

	internal override void ExtractFiles (string customName)
	{
		throw new NotImplementedException ();
	}

	internal override void ApplyChanges ()
	{
		throw new NotImplementedException ();
	}
}
