/*
 * Inspector context-menu action that unloads unused assets, then forces a garbage collection.
 */
using UnityEngine;

public class ForceGC : MonoBehaviour
{
    [ContextMenu("Perform GC")]
	private void GC()
    {
		Resources.UnloadUnusedAssets();
        System.GC.Collect();
    }
}
