/*
 * Fills a scrollable popup with MTD material names and passes the chosen name on through
 * OnMaterialSelect. The list is built lazily the first time the popup raises OnInit. The names are
 * the entries of "Mtd.mtdbnd" in the root archive that FileLookup resolves, with extensions
 * removed. SetMaterialName only moves the popup selection.
 */
using UnityEngine;
using System.IO;
using com.ootii.Messages;
using DSMapLoader;

public class MaterialSelect : MonoBehaviour
{
    internal delegate void MaterialSelectHandler(string name);
    internal event MaterialSelectHandler OnMaterialSelect;

    [SerializeField]
    private ScrollablePopupList _materialPopupList;

    bool _materialsInited;

    public void Awake()
    {
        _materialPopupList.OnInit += HandleOnInit;
    }

    internal void SetMaterialName(string name)
    {
        _materialPopupList.SetSelection(name);
    }

    void HandleOnInit()
    {
        // Guards against repeated OnInit calls adding duplicate names or subscribing OnSelect
        // twice.
        if (_materialsInited == false)
        {
            _materialsInited = true;
            
            int index;
            // The out index selects the root archive, and the returned path is the prefix for the
            // bnd file name.
            string portPath = FileLookup.Lookup("mtd", out index);
            var mtdbnd = UnitySingleton<Workspace>.Instance.RootArchives[index].GetFile<Bnd>(portPath + "Mtd.mtdbnd");

            for (int i = 0; i < mtdbnd.Entries.Count; i++)
            {
                var entry = mtdbnd.Entries[i];
                var justName = Path.GetFileNameWithoutExtension(entry.Name);

                _materialPopupList.AddItem(justName);
            }

            _materialPopupList.GenerateUI(0);
            _materialPopupList.OnSelect += HandleMaterialSelect;
        }
    }

    void HandleMaterialSelect(string itemName, int index)
    {
        // The event is null while no handler is subscribed.
        if (OnMaterialSelect != null)
            OnMaterialSelect(itemName);
    }
}
