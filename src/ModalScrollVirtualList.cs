/*
 * Forwards nonzero scroll deltas to the nearest ancestor ModalEntityListPopulator, which is found
 * on first use and kept in a static field shared by every instance; OnDestroy clears that field.
 */
using UnityEngine;

public class ModalScrollVirtualList : MonoBehaviour {
    /* Static Fields **/
    public static ModalEntityListPopulator CachedList;

    /* Public Methods **/
    public void OnScroll (float delta) {
        if (delta == 0) {
            return;
        }

        if (CachedList == null) {
            CachedList = gameObject.FirstInAncestor<ModalEntityListPopulator>();
        }

        CachedList.VirtualScroll(delta);
    }

    public void OnDestroy () {
        CachedList = null;
    }
}
