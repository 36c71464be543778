using UnityEngine;

internal static partial class WorkspaceScene
{
    /// <summary>
    /// The animation controls: the controller with its router, in the view menu the animation list,
    /// previous/next animation and frame buttons, the id input and the speed slider, in the edit menu
    /// the second list; each group is shown only while the loaded element has animations.
    /// </summary>
    static void BuildAnim()
    {
        GameObject item = Ui.Child(Templates, "AnimationItem");
        item.AddComponent<BoxCollider>();
        item.AddComponent<ScrollablePopupListItem>().Label = Ui.Label(item, "Label");

        GameObject view = Ui.At(Ui.Child(View, "Animation"), 0f, 300f);
        var controller = Workspace.AnimationController = view.AddComponent<AnimationListController>();
        var router = view.AddComponent<AnimationControllerRouter>();
        router.Controller = controller;
        GameObject controls = AnimControls(view, controller);
        controller.ViewAnimationListDropdown = AnimList(controls, item);
        GameObject step = Ui.At(Ui.Child(controls, "Step"), 0f, -40f);
        Ui.Button(step, "Prev").AddComponent<PrevAnimationButton>().Controller = router;
        Ui.Button(step, "Next").AddComponent<NextAnimationButton>().Controller = router;
        Ui.Set(Ui.Button(step, "PrevFrame").AddComponent<PrevFrameButton>(), "_controllerRouter", router);
        Ui.Set(Ui.Button(step, "NextFrame").AddComponent<NextFrameButton>(), "_controllerRouter", router);
        UIInput input = Ui.Input(Ui.At(Ui.Child(controls, "JumpBox"), 0f, -80f), "Jump");
        var jump = input.gameObject.AddComponent<AnimationIdJump>();
        Ui.Set(jump, "_inputField", input);
        Ui.Set(jump, "_animationController", router);
        EventDelegate.Add(input.onSubmit, new EventDelegate(jump, "TryJump"));
        var slider = Ui.Bar<UISlider>(Ui.At(Ui.Child(controls, "SpeedBox"), 0f, -120f), "Speed", 0.5f);
        var speed = slider.gameObject.AddComponent<AnimationSpeedSlider>();
        Ui.Set(speed, "_slider", slider);
        Ui.Set(speed, "_minValue", 0f);
        Ui.Set(speed, "_maxValue", 2f);
        Ui.Set(speed, "_controllerRouter", router);

        controller.EditAnimationListDropdown = AnimList(AnimControls(Ui.At(Ui.Child(Edit, "Animation"), 0f, 300f), controller), item);
    }

    /// <summary>The group under parent that VisibleIfAnimationsAvailable shows while there are animations.</summary>
    static GameObject AnimControls(GameObject parent, AnimationListController controller)
    {
        var visible = parent.AddComponent<VisibleIfAnimationsAvailable>();
        visible.Controller = controller;
        visible.Target = Ui.Child(parent, "Controls", false);
        return visible.Target;
    }

    /// <summary>A dropdown of six rows: a click opens Content (grid of rows and scroll bar); Value shows the pick.</summary>
    static ScrollablePopupList AnimList(GameObject parent, GameObject item)
    {
        GameObject go = Ui.Child(parent, "List");
        go.AddComponent<BoxCollider>();
        var list = go.AddComponent<ScrollablePopupList>();
        GameObject content = Ui.Child(go, "Content", false);
        var grid = Ui.Add<UIGrid>(Ui.At(Ui.Child(content, "Rows"), 0f, -30f), "Grid");
        grid.arrangement = UIGrid.Arrangement.Vertical;
        grid.cellHeight = 30f;
        var bar = Ui.Bar<UIScrollBar>(Ui.At(Ui.Child(content, "ScrollBox"), 120f, -30f), "ScrollBar", 0f);
        bar.backgroundWidget = Ui.Add<UIWidget>(bar.gameObject, "Background");
        bar.foregroundWidget = Ui.Add<UIWidget>(bar.gameObject, "Foreground");
        Ui.Set(list, "_itemTemplate", item);
        Ui.Set(list, "_content", content);
        Ui.Set(list, "_grid", grid);
        Ui.Set(list, "_maxItemsVisible", 6);
        Ui.Set(list, "_scrollbar", bar);
        Ui.Set(list, "_textLabel", Ui.Label(go, "Value"));
        return list;
    }
}
