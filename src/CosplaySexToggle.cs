using System;
using System.Collections;
using com.ootii.Messages;
using UnityEngine;
using DSMapLoader;

public class CosplaySexToggle : MonoBehaviour
{
	internal enum GenderType { Male, Female }

	internal GenderType SelectedGender { get; private set; }

    [SerializeField]
    private UILabel _outputLabel;
    
    [SerializeField]
    private float _delayBetweenPartLoads;

    #region Per-part Data
    [SerializeField] private Transform _cosplayHeadRoot;
    [SerializeField] private IconGenderInfo _iconGenderInfoHead;
    [SerializeField] private UISprite _platterSpriteHead;

    [SerializeField] private Transform _cosplayBodyRoot;
    [SerializeField] private IconGenderInfo _iconGenderInfoBody;
    [SerializeField] private UISprite _platterSpriteBody;

    [SerializeField] private Transform _cosplayArmsRoot;
    [SerializeField] private IconGenderInfo _iconGenderInfoArms;
    [SerializeField] private UISprite _platterSpriteArms;

    [SerializeField] private Transform _cosplayLegsRoot;
    [SerializeField] private IconGenderInfo _iconGenderInfoLegs;
    [SerializeField] private UISprite _platterSpriteLegs;

    [SerializeField] private Transform _cosplayFaceRoot;

    [SerializeField] private Transform _cosplayHairRoot;
    #endregion

    private int _partsToComplete;
    /// <summary>
    /// Set while TriggerReEquip runs, so a click then does not start a second one on the same parts.
    /// </summary>
    private bool _isReEquipping;

    public void Awake()
    {
        MessageDispatcher.AddListener("LanguageSet", HandleLanguageSet);
    }

    /// <summary>
    /// Deactivating stops TriggerReEquip, so the next click may start it again.
    /// </summary>
    public void OnDisable()
    {
        _isReEquipping = false;
    }

    void HandleLanguageSet(IMessage message)
    {
        _outputLabel.text = Localization.Get(string.Format("Cosplay_Gender_{0}", Enum.GetName(typeof(GenderType), SelectedGender)));
    }

	// Hooked up later in live graph
	#region NGUI Event Spawned
	public void OnClick()
	{
		if (_isReEquipping)
			return;

		if (SelectedGender == GenderType.Female)
		{
			SetGender(GenderType.Male);
		}
		else
		{
            SetGender(GenderType.Female);
        }

        StartCoroutine(TriggerReEquip());
	}
    #endregion

    internal void SetGender(GenderType gender)
    {
        SelectedGender = gender;
        _outputLabel.text = Localization.Get(string.Format("Cosplay_Gender_{0}", Enum.GetName(typeof(GenderType), SelectedGender)));
    }
    
    /// <summary>
    /// Changes out the models to their new gender.
    /// Handling icons here, but do not like adding this to the CosplayElement.
    /// Long-term this sort of thing really should not be hardcoded.
    /// </summary>
    IEnumerator TriggerReEquip()
    {
        // We need to hide the root while we do this so the part entry list doesn't
        //  get filled with things just for a split second.
        #if !UNITY_EDITOR
        // Don't hide for editor, since this will disable the root and cosplayer. During development this makes
        //  it painful to test.
        Workspace.Instance.CosplayRoot.gameObject.SetActive(false);
        #endif
        
        _isReEquipping = true;
        _partsToComplete = 6; // 4 body parts, face, and hair

        yield return StartCoroutine(ReEquipPart(_cosplayHeadRoot, _platterSpriteHead, _iconGenderInfoHead, ModalPartListPopulator.ElementListType.Head));
        yield return StartCoroutine(ReEquipPart(_cosplayBodyRoot, _platterSpriteBody, _iconGenderInfoBody, ModalPartListPopulator.ElementListType.Body));
        yield return StartCoroutine(ReEquipPart(_cosplayArmsRoot, _platterSpriteArms, _iconGenderInfoArms, ModalPartListPopulator.ElementListType.Arms));
        yield return StartCoroutine(ReEquipPart(_cosplayLegsRoot, _platterSpriteLegs, _iconGenderInfoLegs, ModalPartListPopulator.ElementListType.Legs));
        yield return StartCoroutine(ReEquipPart(_cosplayFaceRoot, null, null, ModalPartListPopulator.ElementListType.Face));
        yield return StartCoroutine(ReEquipPart(_cosplayHairRoot, null, null, ModalPartListPopulator.ElementListType.Hair));
        
        #if !UNITY_EDITOR
        Workspace.Instance.CosplayRoot.gameObject.SetActive(true);
        #endif
        _isReEquipping = false;
    }

    IEnumerator ReEquipPart(Transform rootGo, UISprite platterSprite, IconGenderInfo iconGenderInfo, ModalPartListPopulator.ElementListType listType)
    {
        if (rootGo.childCount == 0)
        {
            _partsToComplete--;
            yield break;
        }

        string child = rootGo.GetChild(0).name;
        
        string gender = child.Substring(3, 1);
        string newGender;
        if (gender == "M")
        {
            newGender = "F";
        }
        else if (gender == "F")
        {
            newGender = "M";
        }
        else if (gender == "A")
        {
            // All gender meshes cannot go through this without crashing or lots of errors. Skip it.
            _partsToComplete--;
            yield break;
        }
        else
        {
            Debug.LogError("Invalid gender of GO detected!");
            _partsToComplete--;
            yield break;
        }

        Workspace.Instance.ClearDynamicData(listType);

        string msg = Localization.Get("Feedback_ChangingGender");
        Messages.SendFeedback(string.Format(msg, child));

        yield return new WaitForSeconds(_delayBetweenPartLoads);

        string pre = child.Substring(0, 3);
        string post = child.Substring(4);

        string newMeshStr = string.Format("/parts/{0}{1}{2}.partsbnd.dcx", pre, newGender, post);

        int partsRootArchive;
        FileLookup.Lookup("parts", out partsRootArchive);

        if (Workspace.Instance.RootArchives[partsRootArchive].GetEntry(newMeshStr) != null)
        {
            CosplayElement ce = CosplayElement.From(newMeshStr, rootGo, HandleLoadComplete);
            Workspace.Instance.Select(ce);
        }
        else
        {
            _partsToComplete--;
        }

        if (iconGenderInfo != null)
        {
            int newIconId = newGender == "M" ? iconGenderInfo.IconIdM : iconGenderInfo.IconIdF;

            PartsDollUiGraphics.IconData newIconData = PartsDollUiGraphics.Instance.Icons[newIconId == -1 ? 0 : newIconId];

            iconGenderInfo.IconSprite.atlas = newIconData.Atlas;
            iconGenderInfo.IconSprite.spriteName = newIconData.SpriteName;
            platterSprite.enabled = newIconId != 0 && newIconId != -1;
        }
    }

    private void HandleLoadComplete(Element obj, Action<Element> finalCallback)
    {
        _partsToComplete--;

        if (_partsToComplete == 0 && finalCallback != null)
        {
            finalCallback(obj);
        }
    }
}
