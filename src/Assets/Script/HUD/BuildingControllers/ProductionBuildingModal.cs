/*
 * Drives the detail panel of a production building. Show fills the static labels, then picks a
 * starting tab: staff when nobody is assigned, production otherwise. SetView switches the tab's
 * toggle, and RefreshViewCourutine waits for that before drawing the tab's content. RefreshAmounts
 * runs as a loop that redraws progress bars, the staff count and the warehouse list once a second.
 * Slider edits go through FoodSliderChange, which keeps the shares summing to about one and copies
 * them back into the building's ProductionListItemsValue.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ProductionBuildingModal : BuildingModal
{
    [Header("HUD Objects")]
    public Transform Warehouse;
    public Transform Staff;
    public Transform CurrentProduction;
    public Text PriceMonthly;
    public GameObject StaffContent;
    public ExtendedToggle[] extendedToggles;
    public GameObject ProgressBar;
    public Image ProgressBarInner;
    public Text HeaderInfo;
    public Transform StaffThumbnails;

    /// <summary>
    /// Index of the active tab: 0 is production, 1 is staff, and 2 and 3 have no content here.
    /// </summary>
    private int view;
    /// <summary>
    /// Stays false until SetView has switched the toggle, which holds back RefreshViewCourutine.
    /// </summary>
    private bool viewSet;

    private ProductionBuilding _productionBuilding;
    public ProductionBuilding ProductionBuilding
    {
        get { return _productionBuilding; }
    }

    /// <summary>
    /// List of StaffPickers
    /// </summary>
    private List<StaffPicker> _staffPickers;

    private ProductionListItem _productionListItemPrefab;

    /// <summary>
    /// Guard that is set while FoodSliderChange moves other sliders, so that their change events
    /// return at once instead of rebalancing again.
    /// </summary>
    private bool slidersFreeToChange;

    // Use this for initialization
    private void Start()
    {
        base.Start();
        // Copies the building name in upper case into the header.
        HeaderInfo.text = BuildingName.text.ToString().ToUpper();
        
        StartCoroutine(StaffInsideCoroutine());

    }

    public void Show(ProductionBuilding building)
    {
        SetData(building);

        // Started before view is assigned below, but it reads view only after waiting on viewSet,
        // so it uses the value chosen here. SetView clears viewSet as soon as it starts.
        StartCoroutine(RefreshViewCourutine());

        // An empty building opens on the staff tab, so the player can hire first.
        if (_productionBuilding.AssignedStaff.Count == 0)
        {
            view = 1;
        }
        else
        {
            view = 0;
        }

        StartCoroutine(SetView(view));

        base.Show(building);
    }

    public void SetData(ProductionBuilding building)
    {
        Building = building;
        _productionBuilding = building;

        //update price
        string convertedPrice = _productionBuilding.GetMonthly.ToString("#,0", GameManager.NumberFormatter);
        PriceMonthly.text = convertedPrice + " / " + I2.Loc.LocalizationManager.GetTermTranslation("Monthly");

        //empty the lists
        Staff.transform.RemoveAllChilds(false);
        Warehouse.transform.RemoveAllChilds(false);

        // Starts the loop that refreshes the panel every second.
        StartCoroutine(RefreshAmounts());


        // The staff section is hidden for buildings that take no staff.
        StaffContent.SetActive(building.MaxAssignedStaffCount != 0);
    }

    /// <summary>
    /// Never ends on its own. Each pass updates the bars and the toggle text, waits one real second
    /// (unaffected by timeScale), then rebuilds the warehouse list from scratch.
    /// </summary>
    private IEnumerator RefreshAmounts()
    {
        while (true)
        {
            SetProgressBars();
            SetToggleInfo();

            yield return new WaitForSecondsRealtime(1f);

            //refresh warehouse quantity
            Warehouse.transform.RemoveAllChilds(false);

            foreach (StoredResource sResource in _productionBuilding.StoredProducts.StoredResourcesList)
            {
                // Count-based resources are hidden when their floored amount is zero: 0.7 floors
                // to 0 and is skipped. Other units are listed whatever their amount.
                if (sResource.Resource.Unit == UnityOfMeasure.Amount)
                {
                    int amount = Mathf.FloorToInt(sResource.Amount);
                    if (amount == 0)
                    {
                        continue;
                    }
                }

                // Products are drawn with the flag true and input resources below with false, so
                // the two groups can be told apart.
                WarehouseListItem.Instantiate(Warehouse, sResource, null, string.Empty, true, null);
            }

            foreach (StoredResource sResource in _productionBuilding.StoredResources.StoredResourcesList)
            {
                if (sResource.Resource.Unit == UnityOfMeasure.Amount)
                {
                    int amount = Mathf.FloorToInt(sResource.Amount);
                    if (amount == 0)
                    {
                        continue;
                    }
                }

                WarehouseListItem.Instantiate(Warehouse, sResource, null, string.Empty, false, null);
            }
        }
    }

    public void AutoAttachStaff()
    {
        _productionBuilding.AutoAssignStaff();

        Refresh();
    }

    void Update()
    {
        if (_productionBuilding != null)
        {
            BuildingName.text = _productionBuilding.DisplayName;
        }
        base.Update();
    }

    /// <summary>
    /// Rebuilds the staff tab with one picker for each assigned worker, then empty pickers up to
    /// the cap. With a cap of 4 and 1 assigned, that is one filled and three empty.
    /// </summary>
    private void Refresh()
    {
        //Remove all staff pickers
        int staffCount = Building.MaxAssignedStaffCount;

        _staffPickers = new List<StaffPicker>();

        //remove all other labels
        Staff.RemoveAllChilds(true);

        for (int i = 0; i < Building.AssignedStaff.Count; i++)
        {
            _staffPickers.Add(
                StaffPicker.Instantiate(
                    Staff, 
                    this, 
                    Building.AssignedStaff[i], 
                    RefreshStaff,
                    false,
                    "Factory",
                    true));
        }
        for (int i = Building.AssignedStaff.Count; i < staffCount; i++)
        {
            _staffPickers.Add(
            StaffPicker.Instantiate(
                Staff, 
                this, 
                null, 
                RefreshStaff,
                false,
                "Factory",
                true));
        }

    }

    /// <summary>
    /// Asks each picker to fill itself, passing the building position for the search.
    /// </summary>
    public void AutoFillStaff()
    {
        foreach (var staffPicker in _staffPickers)
        {
            staffPicker.AutoFill("Factory", ProductionBuilding.transform.position);
        }

    }

    /// <summary>
    /// Whenever a staff value of a picker is altered
    /// </summary>
    private void RefreshStaff(Staff s)
    {
        //Check if all assigned staff persists
        for (int i = 0; i < Building.AssignedStaff.Count; i++)
        {
            //Check if exists a staffPicker with the proper value
            bool found = false;
            for (int j = 0; j < _staffPickers.Count; j++)
            {
                if (_staffPickers[j].Value == Building.AssignedStaff[i])
                {
                    found = true;
                    break;
                }
            }

            if (found)
            {
                continue;
            }

            //If there is not assitf staff in the picker, delete him
            if (!Building.UnassignStaff(Building.AssignedStaff[i]))
            {
                for (int j = 0; j < _staffPickers.Count; j++)
                {
                    if (_staffPickers[j].Value == null)
                    {
                        _staffPickers[j].StaffChoosen(Building.AssignedStaff[i]);
                    }
                }
            }
            else
            {
                // Steps back after a successful unassign so that index i is checked again, in case
                // the entry was taken out of the list.
                i--;
            }
        }

        //Reasign staff to production building
        foreach (var staffPicker in _staffPickers)
        {
            if (staffPicker.Value != null)
            {
                // Assigns each picker's worker to the building.
                _productionBuilding.AssignStaff(staffPicker.Value);
            }
        }
    }


    /// <summary>
    /// Waits two end-of-frame steps before turning the toggle on, then raises viewSet. The toggle
    /// is expected to call RefreshView.
    /// </summary>
    private IEnumerator SetView(int view)
    {
        viewSet = false;
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        ExtendedToggle toggle = extendedToggles[view];
        toggle.gameObject.GetComponent<Toggle>().isOn = true;

        viewSet = true;
    }

    private IEnumerator RefreshViewCourutine()
    {
        yield return new WaitUntil(() => viewSet);
        RefreshView(view);
    }

    public void RefreshView(int _view)
    {
        view = _view;

        switch (view)
        {
            case 0: RefreshProduction();
                break;
            case 1: Refresh();
                break;
            case 2:
                break;
            case 3:
                break;
            default: Debug.Log("Bad view number: " + view);
                break;
        }
    }

    /// <summary>
    /// Refresh the food and products
    /// </summary>
    public void RefreshProduction()
    {
        //if the list is 0, exit the production refresh by sliders
        if (_productionBuilding.ProductionListItemsValue.Count == 0)
            return;

        //Remove sliders
        foreach (Transform child in CurrentProduction)
        {
            Destroy(child.gameObject);
        }

        //Clear the sliders array
        _productionBuilding.ProductionListItems.Clear();

        var productions = _productionBuilding.AvailableProductions.Where(p => p.ResourceProduced).ToArray();
        
        int i = 0;
        foreach (var production in productions)
        {
            ProductionListItem itemInstance = 
                ProductionListItem.Instantiate(CurrentProduction.transform, production, null, _productionBuilding);
            
            //get the slider from the instance
            Slider slider = itemInstance.GetComponentInChildren<Slider>();

            // Items without a slider get no entry in the list.
            if (slider == null)
                continue;

            //and save the slider on the internal list
            ProductionBuilding.ProductionListItems.Add(itemInstance);

            //exit the loop if we have populated all sliders
            if (ProductionBuilding.ProductionListItemsValue.Count <= i)
                break;

            //set the stored value on the slider and listen to its changes
            float value = ProductionBuilding.ProductionListItemsValue[i];
            itemInstance.PercentValue.text = GetFoodPercentQuality(value);
            slider.value = value;
            // Every slider reports its own current value, and that value identifies which slider
            // moved.
            slider.onValueChanged.AddListener(changed => FoodSliderChange(slider.value));

            i++;
        }

        SetProgressBars();
    }

    /// <summary>
    /// Floors to whole percent, so 0.257 shows "25 %". A negative result such as -2 is shown as 0.
    /// </summary>
    public string GetFoodPercentQuality(float value)
    {
        int percent = Mathf.FloorToInt(value * 100f);
        if (percent < Mathf.Epsilon)
        {
            percent = 0;
        }

        return percent + " %";
    }

    /// <summary>
    /// Keeps the sum of all sliders at most one when a slider is moved
    /// </summary>
    public void FoodSliderChange(float value)
    {
        if (slidersFreeToChange)
            return;

        float total = 0f;
        foreach (var item in ProductionBuilding.ProductionListItems)
        {
            total += item.FoodSlider.value;
        }

        if (total < 0.99f)
        {
            SetPercentValue();
            SetFoodListValue();
            return;
        }

        slidersFreeToChange = true;

        float excess = total - 1f;
        int activeCount = ProductionBuilding.ProductionListItems.Count(s => s.FoodSlider.value != 0f);
        // The moved slider does not absorb any of the excess. When it is the only active one, the
        // whole excess is applied undivided.
        int otherCount = activeCount - 1;
        if (otherCount != 0)
        {
            excess /= otherCount;
        }

        foreach (var item in ProductionBuilding.ProductionListItems)
        {
            // Any slider whose value equals the moved value is skipped, and that includes the
            // moved slider.
            if (item.FoodSlider.value == value)
                continue;

            item.FoodSlider.value -= excess;
        }

        SetPercentValue();
        SetFoodListValue();

        slidersFreeToChange = false;
    }

    public void SetFoodListValue()
    {
        // Loops over the value list and only writes where a matching item with a slider exists.
        for (int i = 0; i < ProductionBuilding.ProductionListItemsValue.Count; i++)
        {
            if (ProductionBuilding.ProductionListItems.Count > i &&
                ProductionBuilding.ProductionListItems[i] != null &&
                ProductionBuilding.ProductionListItems[i].FoodSlider != null)
            {
                ProductionBuilding.ProductionListItemsValue[i] = ProductionBuilding.ProductionListItems[i].FoodSlider.value;
            }
        }
    }

    /// <summary>
    /// Writes text such as "Employees  [2/4]" onto the staff tab toggle.
    /// </summary>
    public void SetToggleInfo()
    {
        extendedToggles[1].gameObject.GetComponentInChildren<Text>().text =
            I2.Loc.LocalizationManager.GetTermTranslation("Employees") + "  [" +
            ProductionBuilding.AssignedStaff.Count + "/" +
            ProductionBuilding.MaxAssignedStaffCount + "]";
    }

    public void SetProgressBars()
    {
        // The bars are matched by index to ProgressProduction, and items beyond its length are
        // left unchanged.
        for (int i = 0; i < _productionBuilding.ProductionListItems.Count; i++)
        {
            Image progress = _productionBuilding.ProductionListItems[i].Progress;
            if (progress != null && _productionBuilding.ProgressProduction.Count > i)
            {
                progress.fillAmount = _productionBuilding.ProgressProduction[i];
            }
        }
    }

    public void SetPercentValue()
    {
        foreach (var item in ProductionBuilding.ProductionListItems)
        {
            item.PercentValue.text = GetFoodPercentQuality(item.FoodSlider.value);
        }
    }

    public void MoveToBuilding()
    {
    }

    private IEnumerator StaffInsideCoroutine()
    {
        yield break;
    }
}
