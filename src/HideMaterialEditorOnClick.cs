/*
 * Click handler that hides the referenced material editor.
 */
using UnityEngine;

public class HideMaterialEditorOnClick : MonoBehaviour
{
    [SerializeField]
    private MaterialEditor _materialEditor;

    public void OnClick()
    {
        _materialEditor.Hide();
    }

}
