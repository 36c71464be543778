/*
 * Loads this row's element into the workspace on click. If the loaded element is a user element
 * with unsaved changes, the save prompt runs first, and its callback starts the load whatever the
 * answer. Select posts a loading message, reverses the list tweeners, waits DelayBeforeLoad
 * seconds, clears the previous selection's dynamic data and then selects this element.
 */
using System.Collections;
using UnityEngine;

public class EntitySelectButton : MonoBehaviour
{
    public float DelayBeforeLoad;

    public UILabel NameLabel;

    internal Element MyElement;

    internal UITweener[] ListTweeners;

    public void OnClick()
    {
        // EntityHydrator disables the buttons of empty rows, and this check makes clicks on them
        // do nothing.
        if (!enabled)
        {
            return;
        }

        if (UnitySingleton<Workspace>.Instance.LoadedElement is UserElement &&
            UnitySingleton<Workspace>.Instance.LoadedElement.IsDirty)
        {
            UnitySingleton<Workspace>.Instance.CheckForSavingCurrentElement(HandleYesNoDialog, null);
        }
        else
        {
            StartCoroutine(Select());
        }
    }

    private void HandleYesNoDialog(bool yesNo, object arg)
    {
        StartCoroutine(Select());
    }

    private IEnumerator Select()
    {
        string msg = Localization.Get("Feedback_Loading");
        Messages.SendFeedback(string.Format(msg, MyElement.DisplayName));

        for (int i = 0; i < ListTweeners.Length; i++)
        {
            ListTweeners[i].PlayReverse();
        }

        yield return new WaitForSeconds(DelayBeforeLoad);

        if (Element.SelectedElement != null)
        {
            Element.SelectedElement.ClearDynamicData();
        }

        Element.SelectedElement = MyElement;

        UnitySingleton<Workspace>.Instance.Select(MyElement, false);
    }
}
