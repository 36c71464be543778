/*
 * Forwards nonzero scroll deltas to the IScrollableVirtualList that FirstInAncestor finds, cached
 * after the first lookup. Forwarding happens only while that list reports it can scroll.
 */
using UnityEngine;

public class ScrollVirtualList : MonoBehaviour
{
    private IScrollableVirtualList _virtualList;

    public void OnScroll(float delta)
    {
        if (delta == 0)
        {
            return;
        }

        if (_virtualList == null)
        {
            _virtualList = gameObject.FirstInAncestor<IScrollableVirtualList>();
        }

        if (_virtualList != null && _virtualList.CanVirtualScroll())
        {
            _virtualList.VirtualScroll(delta);
        }
    }

    public void OnDestroy()
    {
        _virtualList = null;
    }
}
