using UnityEngine;
using Xunit;

public class MessagesTests
{
    [Fact]
    public void FeedbackReachesListenerLabelAndClearsAfterTimeout()
    {
        Host.Reset();
        // Built under an inactive root with its fields set, as a scene is loaded.
        var root = new GameObject("Feedback");
        root.SetActive(false);
        var labelGo = new GameObject("Label");
        labelGo.transform.parent = root.transform;
        UILabel label = labelGo.AddComponent<UILabel>();
        var listener = root.AddComponent<FeedbackListener>();
        listener.Label = label;
        listener.FeedbackTimeout = 1f;
        root.SetActive(true);
        Host.Frame();

        Messages.SendFeedback("Project saved");
        Host.Frame();
        Assert.Equal("Project saved", label.text);

        // Frames are 1/30 s: half a second later the text is still up, a second and a half later it is gone.
        Host.Frames(15);
        Assert.Equal("Project saved", label.text);
        Host.Frames(30);
        Assert.Equal(string.Empty, label.text);
        Host.Reset();
    }
}
