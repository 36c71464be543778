/*
 * Calls DevILDLL.Init when the static instance count is zero at Awake, and logs the library's
 * warnings and errors to the Unity console.
 */
using UnityEngine;

public class DevILGlobal : UnitySingleton<DevILGlobal>
{
	static int RefCount;

	public override void Awake()
	{
		base.Awake();
		if (RefCount == 0)
		{
			DevILDLL.Init(WarningHandler, ErrorHandler);
		}
		RefCount++;
	}

	public override void OnDestroy()
	{
		RefCount--;
	}

	static void WarningHandler(string text)
	{
		Debug.LogWarning(text);
	}

	static void ErrorHandler(string text)
	{
		Debug.LogError(text);
	}
}
