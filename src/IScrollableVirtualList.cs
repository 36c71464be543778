/// <summary>
/// A list that shows a window over more entries than it has rows; the mouse wheel moves the window.
/// </summary>
public interface IScrollableVirtualList
{
    bool CanVirtualScroll();

    void VirtualScroll(float delta);
}
