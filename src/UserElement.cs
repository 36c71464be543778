/*
 * Base for user-saved elements, which are not editable and must adopt a loaded concrete element's
 * data and serialize their files under a custom name.
 */
using UObject = UnityEngine.Object;

public abstract class UserElement : Element
{
	internal override bool AllowEdit
	{
		get
		{
			return false;
		}
	}

	protected UserElement(string path, string displayName, ClearDynamicDataHandler clearDynamicData)
		: base(path, displayName, clearDynamicData)
	{
	}

	internal abstract void HydrateLoadedDataFrom(ConcreteElement concreteElement);

	internal abstract void SerializeFiles(string customName);
}
