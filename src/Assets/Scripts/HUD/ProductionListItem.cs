/*
 * Shows one production recipe row of a building: the needed and produced resources, the produced
 * amount scaled by the building's staff factor, an on/off toggle, and either a "take above" amount
 * editor or a list of animal buildings holding the needed animal. SetData stores the recipe and
 * fills the row through SetDataInfo, then applies the toggle state. Every edit to the amount, the
 * infinity flag or the toggle is written back into the recipe through SaveInfo. A short start
 * window after SetData keeps BalanceValue from redistributing sliders during setup, and all rows
 * share one static horizontal offset for layout.
 */
using System.Collections;
using System.Linq;

using I2.Loc;

using UnityEngine;
using UnityEngine.UI;

public class ProductionListItem : MonoBehaviour
{
	/// <summary>
	/// Callback that Click invokes with the row's recipe; it may be null, in which case clicks do
	/// nothing.
	/// </summary>
	private System.Action<Production2> _onClick;
	private Production2 _source;
    private ProductionBuilding _productionBuilding;

    [Header("HUD Objects")]
	public Image Image1;
	public Text Name1;
	public Text Amount1;
	public Image Image2;
	public Text Name2;
	public Text Amount2;
	public Image Progress;
	public Text PercentValue;
	public Text ProductionOffText;

	public Slider FoodSlider;
	public RectTransform TextHolder;
	public RectTransform RightHolder;
	/// <summary>
	/// Text column width measured by the most recent FixUI run, shared by all rows so a new row can
	/// place its right column at once; -1 means nothing has been measured yet.
	/// </summary>
	public static float fLastTimePosX = -1f;

	[Header("Take above")]
	public InputField TradeAmount;
	public Button ButtonMore;
	public Button ButtonLess;
	public Button ButtonInfy;
	public GameObject TakeAbovePanel;
	public GameObject AnimalsBuildingPanel;

	/// <summary>
	/// Local copies of the recipe's take-above amount, infinity flag and on/off state; SaveInfo
	/// copies all three back into the recipe.
	/// </summary>
	private int tradeAmount;
	private bool infinityAmount;
	private bool isOnRes;

	public Toggle ItemToggle;
	/// <summary>
	/// True from SetData until StartCo has let five frames pass; while it is set, BalanceValue
	/// returns at once, so assigning ItemToggle.isOn during setup cannot rebalance the sliders if
	/// that raises OnToggleChange.
	/// </summary>
	private bool start;

	private static ProductionListItem _prefab;

	public void SetData(Production2 production, System.Action<Production2> onClick, ProductionBuilding productionBuilding)
	{
		this._onClick = onClick;
		_source = production;
        this._productionBuilding = productionBuilding;
		// isOnRes is read from the recipe before SetDataInfo because SetDataInfo reaches SaveInfo,
		// which writes isOnRes back into the recipe.
		isOnRes = _source.isOnRes;

		SetDataInfo();
		start = true;

		// start is already true here, so any toggle handler fired by this assignment skips the
		// slider balancing.
		ItemToggle.isOn = isOnRes;
		ToggleUpdate();
		StartCoroutine(StartCo());
	}

	/// <summary>
	/// Waits five frames and then clears start, re-enabling BalanceValue for later user toggles.
	/// </summary>
	private IEnumerator StartCo()
	{
		yield return null;
		yield return null;
		yield return null;
		yield return null;
		yield return null;
		start = false;
	}

	/// <summary>
	/// Fills the needed-resource half only when a needed resource exists; the produced half, the
	/// amount editor, the panels and the layout fix all run only when a produced resource exists.
	/// </summary>
	public void SetDataInfo()
	{
		var isAnimalNeeded = false;

		if (_source.ResourceNeeded != null)
		{
			Image1.sprite = _source.ResourceNeeded.Sprite;
			Name1.text = _source.ResourceNeeded.LocalizedName;
			Amount1.text = _source.ResourceNeeded.AmountWithMeasure(_source.ResourceAmountNeeded);
			isAnimalNeeded = _source.ResourceNeeded is AnimalAsResource;
		}

		if (_source.ResourceProduced != null)
		{
			Image2.sprite = _source.ResourceProduced.Sprite;
			Name2.text = _source.ResourceProduced.LocalizedName;
            var amount = _source.ResourceProducedAmount;
            if (_productionBuilding != null)
            {
                // The colour reflects staffing: below 0.9 red, above 1.1 green, otherwise white;
                // without a building the colour is left as it was.
                amount *= _productionBuilding.StaffFactor;
                if (_productionBuilding.StaffFactor < 0.9f)
                {
                    Amount2.color = Color.red;
                }
                else if (_productionBuilding.StaffFactor > 1.1f)
                {
                    Amount2.color = Color.green;
                }
                else
                {
                    Amount2.color = Color.white;
                }
            }

            // Example: a staff factor of 0.75 gives percentValue |75 - 100| = 25 and sign "-", so
            // the text ends with "  (-25%)"; with no building the factor is 1 and the suffix is "
            // (+0%)".
            float staffFactor = _productionBuilding != null ? _productionBuilding.StaffFactor : 1f;
            float factoredProduction = _source.ResourceProducedAmount * staffFactor;
            int percentValue = Mathf.RoundToInt(Mathf.Abs(staffFactor * 100 - 100));
            string sign =  staffFactor >= 1 ? "+" : "-";
            string multStr = "  (" + sign + percentValue + "%)";

			Amount2.text = _source.ResourceProduced.AmountWithMeasure(factoredProduction) + multStr;

			// SetInfinity flips infinityAmount rather than setting it, so it yields true when the
			// row's flag was still false, as on a new instance. Otherwise the stored amount is
			// parsed and saved through ChangeValueInput.
			if (_source.TakeAboveIsInfinity)
			{
				SetInfinity();
			}
			else
			{
				TradeAmount.text = _source.TakeAboveAmount.ToString();
				ChangeValueInput();
			}

			TakeAbovePanel.SetActive(!isAnimalNeeded);
			AnimalsBuildingPanel.SetActive(isAnimalNeeded);

			// The first AnimalsBuildingsListItem child acts as a hidden template for the rebuilt
			// list. Compatible buildings are those whose current animal's AsResourceName equals
			// the needed resource's DisplayName. They are ordered nearest first by XZ distance to
			// this building, so this branch needs a non-null building.
			if (isAnimalNeeded)
			{
				var animalsBuildingProto = AnimalsBuildingPanel.GetComponentInChildren<AnimalsBuildingsListItem>();
				animalsBuildingProto.gameObject.SetActive(false);
				AnimalsBuildingPanel.transform.RemoveAllChilds();
				var compatibleBuildings = LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>().Where(
					item => { return item.CurrentAnimalPrefab.AsResourceName == _source.ResourceNeeded.DisplayName; }).
					OrderBy(item => item.transform.position.XZDistance(_productionBuilding.transform.position));

				foreach (var compatibleAnimalsBuilding in compatibleBuildings)
				{
					var listItem = Instantiate(animalsBuildingProto);
					listItem.gameObject.SetActive(true);
					listItem.transform.SetParent(AnimalsBuildingPanel.transform, false);

					// Layout and background are switched on for each clone so it takes space and
					// shows in the panel.
					listItem.GetComponent<LayoutElement>().enabled = true;
					listItem.GetComponent<Image>().enabled = true;

					listItem.SetData(compatibleAnimalsBuilding);
				}
			}

			StartCoroutine(FixUI());
		}
	}

	/// <summary>
	/// Before rendering, places the right column at the last known text width, hidden if none is
	/// known yet. After the frame, it stores the text holder's measured width in the shared field
	/// and shows the column there. For example, on the first row ever the column stays hidden at
	/// -1; if the measured width is 180, that is stored and the column appears at 180.
	/// </summary>
	private IEnumerator FixUI()
	{
		RightHolder.gameObject.SetActive(fLastTimePosX > 0);

		RightHolder.offsetMin = new Vector2(fLastTimePosX, RightHolder.offsetMin.y);

		yield return new WaitForEndOfFrame();

		float posX = TextHolder.sizeDelta.x;
		fLastTimePosX = posX;

		RightHolder.offsetMin = new Vector2(fLastTimePosX, RightHolder.offsetMin.y);
		RightHolder.gameObject.SetActive(true);
	}

	/// <summary>
	/// Runs after every change, so the recipe always holds the row's latest amount, infinity flag
	/// and on/off state.
	/// </summary>
	public void SaveInfo()
	{
		_source.TakeAboveIsInfinity = infinityAmount;
		_source.TakeAboveAmount = tradeAmount;
		_source.isOnRes = isOnRes;
	}

	public void Click()
	{
		if (_onClick != null)
		{
			_onClick(_source);
		}
	}

	/// <summary>
	/// Steps the amount and refuses results below zero: with tradeAmount 2 and number -5 nothing
	/// changes. It updates the field text but does not call SaveInfo itself.
	/// </summary>
	public void ChangeValue(int number)
	{
		int newNumber = tradeAmount + number;

		if (newNumber < 0)
		{
			return;
		}

		tradeAmount = newNumber;
		TradeAmount.text = tradeAmount + string.Empty;
	}

	/// <summary>
	/// Non-numeric or negative text resets the field to "0" and saves with tradeAmount left
	/// unchanged; valid text becomes tradeAmount, is normalised, and is saved.
	/// </summary>
	public void ChangeValueInput()
	{
		int number;
		bool res = int.TryParse(TradeAmount.text, out number);

		if (!res || number < 0)
		{
			TradeAmount.text = 0 + string.Empty;
			SaveInfo();
			return;
		}
		tradeAmount = number;
		TradeAmount.text = tradeAmount + string.Empty;
		SaveInfo();
	}

	public void SetInfinity()
	{
		EnableButtons(infinityAmount = !infinityAmount);
	}

	/// <summary>
	/// The parameter hides the field of the same name. In infinity mode the less, more and input
	/// controls are disabled and dimmed to 25% alpha, and the infinity button turns green. Each of
	/// the three controls needs a CanvasGroup component.
	/// </summary>
	public void EnableButtons(bool infinityAmount)
	{
		if (infinityAmount)
		{
			ButtonLess.interactable = false;
			ButtonLess.GetComponent<CanvasGroup>().alpha = 0.25f;

			ButtonMore.interactable = false;
			ButtonMore.GetComponent<CanvasGroup>().alpha = 0.25f;

			TradeAmount.interactable = false;
			TradeAmount.GetComponent<CanvasGroup>().alpha = 0.25f;

			ButtonInfy.image.color = Color.green;
			ButtonInfy.GetComponentInChildren<Text>().color = Color.green;
		}
		else
		{
			ButtonLess.interactable = true;
			ButtonLess.GetComponent<CanvasGroup>().alpha = 1f;

			ButtonMore.interactable = true;
			ButtonMore.GetComponent<CanvasGroup>().alpha = 1f;

			TradeAmount.interactable = true;
			TradeAmount.GetComponent<CanvasGroup>().alpha = 1f;

			ButtonInfy.image.color = Color.white;
			ButtonInfy.GetComponentInChildren<Text>().color = Color.white;
		}

		if (infinityAmount)
		{
			TradeAmount.text = "infinity";
		}
		else
		{
			TradeAmount.text = tradeAmount + string.Empty;
		}

		SaveInfo();
	}

	/// <summary>
	/// Turning the row off zeroes its slider; turning it on rebalances all enabled rows. The new
	/// state is saved in both cases.
	/// </summary>
	public void OnToggleChange()
	{
		isOnRes = ItemToggle.isOn;

		ToggleUpdate();

		if (!isOnRes)
		{
			FoodSlider.value = 0f;
		}
		else
		{
			BalanceValue();
		}
		SaveInfo();
	}

	/// <summary>
	/// Splits the slider range evenly over every row of this building whose isOnRes is set, this
	/// row included; for example, three enabled rows each get 1/3. It needs a non-null building.
	/// </summary>
	public void BalanceValue()
	{
		if (start)
		{
			return;
		}

		var otherListItems = _productionBuilding.ProductionListItems.Where(item => item.isOnRes);

		if (otherListItems.Count() > 0)
		{
			foreach (var item in otherListItems)
			{
				item.FoodSlider.value = 1f / otherListItems.Count();
			}
		}
	}

	/// <summary>
	/// Shows the animal panel or the take-above panel, chosen by the needed resource's type, only
	/// while the row is on, and shows the "off" text otherwise. The slider's parent CanvasGroup is
	/// hidden and made non-interactive when off.
	/// </summary>
	public void ToggleUpdate()
	{
		var isAnimalNeeded = _source.ResourceNeeded is AnimalAsResource;

		if (isAnimalNeeded)
		{
			AnimalsBuildingPanel.gameObject.SetActive(isOnRes);
		}
		else
		{
			TakeAbovePanel.gameObject.SetActive(isOnRes);
		}

		ProductionOffText.gameObject.SetActive(!isOnRes);
		var cg = FoodSlider.transform.parent.gameObject.GetComponent<CanvasGroup>();
		cg.alpha = isOnRes ? 1 : 0;
		cg.interactable = isOnRes;
	}


	/// <summary>
	/// Loads the prefab from Resources once, caches it in a static field, parents the clone without
	/// keeping world position, and fills it. building is optional, but BalanceValue and the animal
	/// list dereference it.
	/// </summary>
	public static ProductionListItem Instantiate(Transform place, Production2 production, System.Action<Production2> onClick, ProductionBuilding building = null)
	{
		if (_prefab == null)
		{
			_prefab = Resources.Load<ProductionListItem>("HUD/ProductionListItem");
		}

		ProductionListItem list = Instantiate(_prefab);
		list.transform.SetParent(place, false);
		list.SetData(production, onClick, building);
		return list;
	}
}
