/// <summary>
/// Holds, as string constants, the message type names used with the ootii MessageDispatcher.
/// SendFeedback dispatches its text under the Feedback type with a null sender, so any listener for
/// that type receives it.
/// </summary>
public static class Messages
{
    public static void SendFeedback(string text)
    {
        com.ootii.Messages.MessageDispatcher.SendMessage(null, Feedback, text, 0);
    }

    public const string Feedback = "Feedback";
    public const string ElementLoaded = "ElementLoaded";
    public const string ElementModeChanged = "ElementModeChanged";
    public const string LanguageSet = "LanguageSet";
    public const string SubmeshSelected = "SubmeshSelected";
    public const string MeshFileDropping = "MeshFileDropping";
    public const string SwitchProject = "SwitchProject";
    public const string ProjectListChanged = "ProjectListChanged";
} // End of Class
