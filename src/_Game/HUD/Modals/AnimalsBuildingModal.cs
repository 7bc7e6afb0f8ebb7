// Written for the port (the original class was missing): the window of an AnimalsBuilding, in the way of
// ApiaryBuildingModal and ProductionBuildingModal. Tabs: 0 animals (choose species, buy, sell, slaughter, transfer,
// vet, inseminator), 1 food mix sliders, 2 workers, 3 stock.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.AI;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows one AnimalsBuilding at a time. Show stores the building and starts three coroutines on
/// this modal: one picks the tab, one builds that tab once it is picked, and one rebuilds the stock
/// list every second. Update redraws the counts and button states every frame. The buttons call
/// into the building, and the food sliders write their shares back into the building's
/// FoodListItemsValue.
/// </summary>
public class AnimalsBuildingModal : BuildingModal
{
    [Header("HUD Objects")]
    public Transform Staff;
    public Transform Warehouse;
    public Transform FoodList;
    public Text AnimalsAmount;
    public Text PriceMonthly;
    public Text HeaderInfo;
    public Button ChooseAnimalButton;
    public Button BuyButton;
    public Button SellButton;
    public Button SlaughterButton;
    public Button TransferButton;
    public Button CureButton;
    public Button LoveButton;
    public ExtendedToggle[] extendedToggles;

    /// <summary>
    /// Set only by Show. Update, the food methods and RefreshAmounts all read it without a null
    /// check of their own (Update has one), so Show must run first.
    /// </summary>
    private AnimalsBuilding _animalsBuilding;
    private List<StaffPicker> _staffPickers = new List<StaffPicker>();
    /// <summary>
    /// Index into extendedToggles of the tab last chosen or refreshed. RefreshViewCourutine reads
    /// the value Show chose once SetView has switched the toggle.
    /// </summary>
    private int view;
    /// <summary>
    /// False while SetView waits for the end of the frame. RefreshViewCourutine waits on it so the
    /// tab's toggle is on before its content is built.
    /// </summary>
    private bool viewSet;
    /// <summary>
    /// True only while FoodSliderChange moves the other sliders itself. Each of those moves raises
    /// onValueChanged again, and this flag makes those nested calls return at once instead of
    /// redistributing again.
    /// </summary>
    private bool slidersFreeToChange;

    public AnimalsBuilding AnimalsBuilding
    {
        get { return _animalsBuilding; }
    }

    private void Start()
    {
        base.Start();
        if (HeaderInfo != null)
        {
            HeaderInfo.text = BuildingName.text.ToUpper();
        }
    }

    public void Show(AnimalsBuilding building)
    {
        Building = building;
        _animalsBuilding = building;
        PriceMonthly.text = building.GetMonthly.ToString("#,0", GameManager.NumberFormatter) + " / " + LocalizationManager.GetTermTranslation("Monthly");

        // No species chosen or no animals opens the animals tab (0). Animals without workers open
        // the workers tab (2), and animals with workers open the food tab (1). For example, 5 cows
        // and no staff gives tab 2.
        if (building.CurrentAnimalPrefab == null || building.AssignedAnimals.Count == 0)
        {
            view = 0;
        }
        else
        {
            view = building.AssignedStaff.Count == 0 ? 2 : 1;
        }

        StartCoroutine(SetView(view));
        StartCoroutine(RefreshViewCourutine());
        StartCoroutine(RefreshAmounts());
        base.Show(building);
    }

    private IEnumerator SetView(int view)
    {
        viewSet = false;
        yield return new WaitForEndOfFrame();
        // Turning the Toggle on raises its onValueChanged, which ExtendedToggle uses to show the
        // tab's content.
        extendedToggles[view].gameObject.GetComponent<Toggle>().isOn = true;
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
            case 0:
                RefreshAnimals();
                break;
            case 1:
                RefreshFood();
                break;
            case 2:
                RefreshStaffPickers();
                break;
            // The stock tab needs nothing here because RefreshAmounts keeps its list current on
            // its own. Any other number is only logged.
            case 3:
                break;
            default:
                Debug.Log("Bad view number: " + view);
                break;
        }
    }

    /// <summary>
    /// Runs every frame while a building is set, so counts and button states follow the building
    /// without any tab being refreshed.
    /// </summary>
    public override void Update()
    {
        if (_animalsBuilding != null)
        {
            RefreshAnimals();
        }
        base.Update();
    }

    // Counts, and which actions the building allows now.
    private void RefreshAnimals()
    {
        var b = _animalsBuilding;
        var hasAnimals = b.AssignedAnimals.Count > 0;
        AnimalsAmount.text = (b.CurrentAnimalPrefab != null ? b.CurrentAnimalPrefab.LocalizedName + ": " : string.Empty) +
                             string.Format("{0} / {1}", b.AnimalsInBuildingCount, b.MaxAnimalsCount);
        ChooseAnimalButton.interactable = b.CanChooseAnimal;
        // Checks the same age-0 price that Buy pays, so the button is off exactly when Buy would
        // return without paying.
        BuyButton.interactable = b.CurrentAnimalPrefab != null && b.SpaceForAnimals > 0 &&
                                 GameManager.Wallet.HaveBalance(Balancer.AnimalBuyPrice(b.CurrentAnimalPrefab, 0));
        SellButton.interactable = hasAnimals;
        SlaughterButton.interactable = hasAnimals;
        TransferButton.interactable = hasAnimals;
        // Both buttons stay off while their request flag is set, so one press sends one request.
        CureButton.interactable = b.IsSick && !b.WaitingForVet;
        LoveButton.interactable = b.IsReadyForLove && !b.WaitingForInseminator;
        SetToggleInfo();
    }

    public void SetToggleInfo()
    {
        // Uses fixed indexes 0 and 2, so extendedToggles needs at least three entries. A label
        // reads like "Animals  [3/10]".
        extendedToggles[0].gameObject.GetComponentInChildren<Text>().text = LocalizationManager.GetTermTranslation("AnimalsBuilding.Animals") +
            "  [" + _animalsBuilding.AnimalsInBuildingCount + "/" + _animalsBuilding.MaxAnimalsCount + "]";
        extendedToggles[2].gameObject.GetComponentInChildren<Text>().text = LocalizationManager.GetTermTranslation("AnimalsBuilding.Workers") +
            "  [" + _animalsBuilding.AssignedStaff.Count + "/" + _animalsBuilding.MaxAssignedStaffCount + "]";
    }

    public void ChooseAnimal()
    {
        if (!_animalsBuilding.CanChooseAnimal)
        {
            return;
        }
        // The callback also rebuilds the food sliders, because the allowed foods come from the
        // chosen species.
        AnimalChooserModal.Choose(animal =>
        {
            _animalsBuilding.ChooseAnimal(animal);
            RefreshFood();
        }, _animalsBuilding.PossibleAnimals);
    }

    // Buys one young animal of the chosen species; a truck delivers it.
    public void Buy()
    {
        // Repeats the button's checks, because the method can be reached while the button state is
        // a frame old.
        var prefab = _animalsBuilding.CurrentAnimalPrefab;
        if (prefab == null || _animalsBuilding.SpaceForAnimals <= 0)
        {
            return;
        }
        var price = Balancer.AnimalBuyPrice(prefab, 0);
        if (!GameManager.Wallet.HaveBalance(price))
        {
            return;
        }
        GameManager.Wallet.Pay("ANIMAL." + prefab.Name, price);
        _animalsBuilding.DeliveringAnimals(1, prefab, 0);
    }

    // Sells the weakest animal (the one AnimalsBuilding.Sell takes).
    public void Sell()
    {
        // Lowest Health * (1 - Age) goes first. For example, Health 0.8 with Age 0.5 scores 0.4
        // and beats Health 0.9 with Age 0.2, which scores 0.72. The sale price uses the animal's
        // age stage as an int.
        var animal = _animalsBuilding.AssignedAnimals.OrderBy(item => item.Health * (1 - item.Age)).FirstOrDefault();
        if (animal == null)
        {
            return;
        }
        GameManager.Wallet.Sell("ANIMAL." + animal.Name, Balancer.AnimalSellPrice(animal, (int)animal.AgeStage));
        _animalsBuilding.Sell();
    }

    // The animal stays in the building's stock as a resource, for a production building to fetch.
    public void Slaughter()
    {
        _animalsBuilding.Slaughter(false);
    }

    public void Transfer()
    {
        RelocateAnimalsChooserModal.Choose(_animalsBuilding);
    }

    public void Cure()
    {
        if (_animalsBuilding.IsSick && !_animalsBuilding.WaitingForVet)
        {
            // The flag is set before Curing, so a second press or the next frame's button refresh
            // cannot order another vet.
            _animalsBuilding.WaitingForVet = true;
            _animalsBuilding.Curing();
        }
    }

    public void Love()
    {
        if (_animalsBuilding.IsReadyForLove && !_animalsBuilding.WaitingForInseminator)
        {
            _animalsBuilding.WaitingForInseminator = true;
            _animalsBuilding.Loving();
        }
    }

    private void RefreshStaffPickers()
    {
        // Rebuilds from scratch: one picker per assigned worker, then empty pickers up to
        // MaxAssignedStaffCount. With 2 of 4 workers, that gives 2 filled pickers and 2 empty
        // ones.
        _staffPickers = new List<StaffPicker>();
        Staff.RemoveAllChilds(false);
        foreach (var staff in Building.AssignedStaff)
        {
            _staffPickers.Add(StaffPicker.Instantiate(Staff, this, staff, RefreshStaff, false, "Animals", true));
        }
        for (int i = Building.AssignedStaff.Count; i < Building.MaxAssignedStaffCount; i++)
        {
            _staffPickers.Add(StaffPicker.Instantiate(Staff, this, null, RefreshStaff, false, "Animals", true));
        }
    }

    // Keeps the building's workers equal to the pickers' choices.
    private void RefreshStaff(Staff s)
    {
        // Loops over a copy, so the loop holds even if UnassignStaff removes from AssignedStaff.
        // Removals run before additions.
        foreach (var staff in Building.AssignedStaff.ToList())
        {
            if (_staffPickers.All(p => p.Value != staff))
            {
                Building.UnassignStaff(staff);
            }
        }
        foreach (var picker in _staffPickers)
        {
            if (picker.Value != null && !Building.AssignedStaff.Contains(picker.Value))
            {
                _animalsBuilding.AssignStaff(picker.Value);
            }
        }
    }

    public void AutoFillStaff()
    {
        foreach (var staffPicker in _staffPickers)
        {
            staffPicker.AutoFill("Animals", _animalsBuilding.transform.position);
        }
    }

    public void ButtonAutoAssignStaff()
    {
        _animalsBuilding.AutoAssignStaff();
        // The pickers are rebuilt so they show the workers the building chose.
        RefreshStaffPickers();
    }

    // One slider per food the species eats; the building feeds by these shares.
    public void RefreshFood()
    {
        FoodList.RemoveAllChilds(false);
        // Cleared together with the list children, so the building's items match the sliders built
        // below.
        _animalsBuilding.FoodListItems.Clear();
        var prefab = _animalsBuilding.CurrentAnimalPrefab;
        if (prefab == null)
        {
            return;
        }
        _animalsBuilding.ResetFoodsIfNecesery();
        var foods = prefab.GetAllowedFood;
        // Stops at the shorter of the species' foods and the stored shares. Each value is set
        // before AddListener, so filling a slider does not call FoodSliderChange.
        for (int i = 0; i < foods.Length && i < _animalsBuilding.FoodListItemsValue.Count; i++)
        {
            var item = FoodListItem.Instantiate(FoodList, foods[i], null);
            _animalsBuilding.FoodListItems.Add(item);
            item.FoodSlider.value = _animalsBuilding.FoodListItemsValue[i];
            item.PercentValue.text = GetFoodPercentQuality(item.FoodSlider.value);
            item.FoodSlider.onValueChanged.AddListener(FoodSliderChange);
        }
        _animalsBuilding.UpdateActiveFood();
    }

    public string GetFoodPercentQuality(float value)
    {
        // Truncates and clamps at zero. For example, 0.257 gives "25 %".
        return Mathf.Max(0, Mathf.FloorToInt(value * 100f)) + " %";
    }

    // The shares add up to at most one: moving a slider takes the excess from the others.
    public void FoodSliderChange(float value)
    {
        if (slidersFreeToChange)
        {
            return;
        }
        var items = _animalsBuilding.FoodListItems;
        var total = items.Sum(item => item.FoodSlider.value);
        // The 0.01 margin absorbs float rounding. Example: with sliders at 0.5, 0.3 and 0.2,
        // moving the first to 0.8 makes the total 1.3. The two nonzero others each lose 0.15,
        // becoming 0.15 and 0.05, and the total is 1.0 again.
        if (total > 1.01f)
        {
            slidersFreeToChange = true;
            var others = items.Count(item => item.FoodSlider.value != value && item.FoodSlider.value > 0f);
            var excess = (total - 1f) / Mathf.Max(1, others);
            foreach (var item in items)
            {
                if (item.FoodSlider.value != value)
                {
                    item.FoodSlider.value = Mathf.Max(0f, item.FoodSlider.value - excess);
                }
            }
            slidersFreeToChange = false;
        }
        // Any manual move switches automatic feeding off, and AutoFood switches it back on.
        _animalsBuilding.AutoFoodEnabled = false;
        for (int i = 0; i < items.Count && i < _animalsBuilding.FoodListItemsValue.Count; i++)
        {
            _animalsBuilding.FoodListItemsValue[i] = items[i].FoodSlider.value;
            items[i].PercentValue.text = GetFoodPercentQuality(items[i].FoodSlider.value);
        }
        _animalsBuilding.UpdateActiveFood();
    }

    // Shares by what the warehouses hold, kept up to date by the building.
    public void AutoFood()
    {
        // The building computes the shares first and the flag is set next, so RefreshFood builds
        // the sliders from the new values.
        _animalsBuilding.AutoSliderValue();
        _animalsBuilding.AutoFoodEnabled = true;
        RefreshFood();
    }

    private IEnumerator RefreshAmounts()
    {
        while (true)
        {
            // Each pass lists the building's stored resources, then its production resources, as
            // new items built from copies of their amounts. The loop ends only when the coroutine
            // stops, for example when the modal's object is disabled.
            Warehouse.RemoveAllChilds(false);
            foreach (var sResource in _animalsBuilding.StoredResources.StoredResourcesList)
            {
                WarehouseListItem.Instantiate(Warehouse, new StoredResource(sResource.Resource, sResource.Amount), null, null, true);
            }
            foreach (var sResource in _animalsBuilding.StoredProductionResources.StoredResourcesList)
            {
                WarehouseListItem.Instantiate(Warehouse, new StoredResource(sResource.Resource, sResource.Amount), null, null, true);
            }
            _animalsBuilding.UpdateFoodAmountInWarehouse();
            yield return new WaitForSecondsRealtime(1f);
        }
    }
}
