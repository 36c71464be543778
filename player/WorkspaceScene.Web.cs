/*
 * Builds the bug report form under Menus and passes the same three inputs, log toggle and collider
 * array to both the ReportBugButton and the SubmitBugReport on the send button. Cancel and send
 * each also get the ReportBugButton, and send gets the bugreport address under Player.ServerUrl.
 */
using UnityEngine;

internal static partial class WorkspaceScene
{
    internal static ReportBugButton ReportBug;

    /// <summary>The bug report form the corner menu's Report Bug opens: three inputs, the include-log
    /// toggle, send (posts to the web server) and cancel.</summary>
    static void BuildWeb()
    {
        ReportBug = Ui.Child(Menus, "BugReport").AddComponent<ReportBugButton>();
        GameObject form = Ui.Child(ReportBug.gameObject, "Form", false);
        UIInput attempting = Ui.Input(form, "Attempting"), expected = Ui.Input(form, "Expected"), actually = Ui.Input(form, "Actually");
        UIToggle log = Ui.Toggle(form, "IncludeLog", true);
        var send = Ui.Button(form, "Send", "BugReport_Send").AddComponent<SubmitBugReport>();
        GameObject cancel = Ui.Button(form, "Cancel", "Cancel");
        Ui.Set(cancel.AddComponent<CancelBugReport>(), "_reportBugButton", ReportBug);
        // Gathered only after every child of the form exists; the true argument includes inactive
        // objects, so nothing is missed while the form is hidden.
        var colliders = form.GetComponentsInChildren<BoxCollider>(true);
        // The two components take the inputs under different field names, so the loop picks the
        // send button's short names or ReportBugButton's longer ones, while the toggle and
        // colliders use one name in both.
        foreach (Component c in new Component[] { ReportBug, send })
        {
            Ui.Set(c, c == send ? "_attemptingInput" : "_attemptingToDoInput", attempting);
            Ui.Set(c, c == send ? "_expectedInput" : "_expectedToHappenInput", expected);
            Ui.Set(c, c == send ? "_actuallyInput" : "_actuallyHappenedInput", actually);
            Ui.Set(c, "_includeLogToggle", log);
            Ui.Set(c, "_colliders", colliders);
        }
        Ui.Set(ReportBug, "_contentRoot", form);
        Ui.Set(send, "_reportBugButton", ReportBug);
        Ui.Set(send, "_url", Player.ServerUrl + "bugreport");
    }
}
