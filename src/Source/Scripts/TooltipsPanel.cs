/*
 * Runs a singleton HUD strip with room for five icon entries. AddTooltips keeps configured
 * TooltipItems instances in the tooltips list, and Refresh rebuilds the visible row by clearing
 * HolderTransform and filling it with blank slots and copies of the first five entries. The shared
 * info box is driven by TooltipInfoShow, which entries call with their x position. Show builds the
 * panel from a Resources prefab placed under the UI canvas.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TooltipsPanel : MonoBehaviour
{
	public static int toolTipsId = 0;

	public Transform HolderTransform;
	public Animator TooltipInfoAnimator;
	public GameObject TooltipInfoPointer;
	public Image FrameLineColor;
	public GameObject Background;
	public Text TooltipInfoText;

	private TooltipItems tooltipsPrefab;
	private GameObject blankPrefab;
	public List<TooltipItems> tooltips = new List<TooltipItems>();

	public static TooltipsPanel Instance = null;
	private const int maxNumberOfElements = 5;
	int lastItemNumber = 0;

	public void Awake()
	{
		Instance = this;

		// The "item" and "blank" children act as templates, and Start hides them before the first
		// Refresh.
		tooltipsPrefab = HolderTransform.transform.Find("item").GetComponent<TooltipItems>();
		blankPrefab = HolderTransform.transform.Find("blank").gameObject;
	}

	public void Start()
	{
		tooltipsPrefab.transform.gameObject.SetActive(false);
		blankPrefab.transform.gameObject.SetActive(false);

		Refresh();
	}

	public void AddTooltips(Sprite icon, bool isGood, GameObject gameObject, int myId, string sInfo)
	{
		bool alreadyExist = false;
		foreach (var item in tooltips)
		{
			// Returns without adding when an existing entry matches on all four compared fields.
			if ( item.icon == icon && item.isGood == isGood && item.myGameObject == gameObject && item.sInfo == sInfo)
            {
				alreadyExist = true;
			}
		}
		if (alreadyExist)
        {
			return;
        }

		// The list keeps this instance itself; only copies made by Refresh are placed under
		// HolderTransform.
		var tooltip = Instantiate(tooltipsPrefab);
		tooltip.SetData(icon, isGood, gameObject, myId, sInfo);
		tooltips.Add(tooltip);
		Refresh();
	}

	public void Refresh()
	{
		MonoBehaviourHelpers.RemoveAllChilds(HolderTransform, true);

		//Create blank items
		for (int i = 0; i < maxNumberOfElements; i++)
		{
			// Blanks fill the slots that entries don't take and are added before them, so with 2
			// entries the row is 3 blanks followed by 2 entries.
			if (tooltips.Count > i)
				continue;

			var newBlank = Instantiate(blankPrefab);
			newBlank.transform.gameObject.SetActive(true);
			newBlank.transform.SetParent(HolderTransform, false);
		}

		//Create tooltips items
		for (int i = 0; i < maxNumberOfElements; i++)
		{
			if (tooltips.Count - 1 < i)
				continue;

			var newTooltip = Instantiate(tooltips[i]);
			newTooltip.transform.SetParent(HolderTransform, false);
			newTooltip.transform.gameObject.SetActive(true);
		}

		var rect = Background.GetComponent<RectTransform>().rect;
		// Width is a base of 55 plus 50 per shown entry, capped at five entries: 2 entries give
		// 155.
		var width = 55 + (50 * Mathf.Min(tooltips.Count, 5));
		Background.GetComponent<RectTransform>().sizeDelta = new Vector2(width, Background.GetComponent<RectTransform>().sizeDelta.y);
	}

	public void Init()
    {
		
	}

	public void RemoveTooltip(int myId)
    {
        // Walks backwards so RemoveAt doesn't shift unvisited items; every entry with this id is
        // removed.
        for (int i = tooltips.Count - 1; i >= 0; i--)
        {
            if (tooltips[i].myId == myId)
            {
                Destroy(tooltips[i].gameObject);
                tooltips.RemoveAt(i);
            }
		}
        TooltipInfoAnimator.SetBool("show", false);

        Refresh();
    }
    public void RemoveTooltip(GameObject go)
    {
        int tooltipToRemoveId = -1;
        foreach (var item in tooltips)
        {
			if (item.myGameObject == go)
			{
				// Only the first match's id is used, and all entries sharing that id are then
				// removed.
				tooltipToRemoveId = item.myId;
				break;
			}
		}
        if (tooltipToRemoveId > -1)
        { 
         RemoveTooltip(tooltipToRemoveId);
		}
	}

	public void TooltipInfoShow(bool show, int itemNumber, Color32 color, string sInfo)
	{
		// A hide request counts only from the item whose x was last shown, so a late hide from an
		// item the pointer already left doesn't close another item's info.
		if (!show && itemNumber != lastItemNumber) 
		{
			return;
        }
		TooltipInfoAnimator.SetBool("show", show);
		var rectangle = TooltipInfoPointer.GetComponent<RectTransform>();
		rectangle.position = new Vector3(itemNumber + 10 , rectangle.position.y, rectangle.position.z);
		TooltipInfoPointer.GetComponent<Image>().color = color;
		FrameLineColor.color = color;
		TooltipInfoText.text = I2.Loc.LocalizationManager.GetTermTranslation(sInfo);
		lastItemNumber = itemNumber;
	}

	public static TooltipsPanel Show()
	{
		TooltipsPanel panelPrefab = Resources.Load<TooltipsPanel>("HUD/TooltipsPanel");
		TooltipsPanel panel = Instantiate(panelPrefab);
		panel.transform.SetParent(GameManager.UIModelView.Canvas.transform, false);
		TooltipsPanel res = panel.GetComponent<TooltipsPanel>();
		res.Init();

		return res;
	}
}
