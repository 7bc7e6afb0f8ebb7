/*
 * Modal for an apiary building, with tabbed views chosen by index: 0 lists the hives, 2 shows
 * staff pickers, and 1 and 3 do no refresh work. SetData fills the texts and the buy and sell
 * costs from the first HiveBuidling prefab, picks the opening view from the staff and hive counts,
 * and starts three coroutines. One switches the tab toggle at end of frame. Another waits for that
 * switch and then refreshes the view. The third rebuilds the warehouse and flower lists every
 * second. Update keeps hive counts, button states and tab labels current each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Buildings;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class ApiaryBuildingModal : BuildingModal {
    private ApiaryBuilding _apiarybuilding;

    [Header("HUD Objects")]
    public Transform Staff;

    public Transform Warehouse;
    public Transform AvailableFlowers;
    public Text HivesAmmount;
    public Text PriceMonthly;
    public Text HeaderInfo;
    public Button buyButton;
    public Button sellButton;
    /// <summary>
    /// Indexed by view number: SetView turns on the toggle at the view index, and SetToggleInfo
    /// labels entries 0 and 2.
    /// </summary>
    public ExtendedToggle[] extendedToggles;
    private List<StaffPicker> _staffPickers;
    public Transform AnimalsNormalContainer;
    private GameObject _availableFlowersPrefab;
    private SpriteToggle _availableFlowersTogglePrefab;

    public ApiaryBuilding AnimalsBuilding {
        get { return _apiarybuilding; }
    }

    /// <summary>
    /// Current view index; RefreshView handles 0 to 3 and logs any other value.
    /// </summary>
    private int view;
    /// <summary>
    /// Lowered and raised by SetView around the toggle switch; RefreshViewCourutine waits on it.
    /// </summary>
    private bool viewSet = false;
    private Text BuyButtonCost;
    private Text SellButtonCost;
    private Building _hivePrefab;
    private List<AnimalRectangleItem> animalListItems = new List<AnimalRectangleItem>();

    public void SetData(ApiaryBuilding building) {
        _availableFlowersTogglePrefab = Resources.Load<SpriteToggle>("HUD/FoodTogglePrefab");
        Building = building;
        _apiarybuilding = building;

        HivesAmmount.text = "" + LocalizationManager.GetTermTranslation("Hives") + ": " +
                            string.Format("{0} / {1}", _apiarybuilding.Hives.Count,
                                _apiarybuilding.MaxhiveCount);


        string costText = _apiarybuilding.GetMonthly.ToString("#,0", GameManager.NumberFormatter);
        PriceMonthly.text =
            costText + " / " +
            LocalizationManager.GetTermTranslation("Monthly");

        // The first HiveBuidling in GameManager.Buildings; its price sets both button labels, and
        // First throws if there is none.
        _hivePrefab = GameManager.Buildings.First(item => item is HiveBuidling);

        SellButtonCost = sellButton.gameObject.transform.Find("cost").GetComponentInChildren<Text>();
        BuyButtonCost = buyButton.gameObject.transform.Find("cost").GetComponentInChildren<Text>();

        BuyButtonCost.text = _hivePrefab.GetPrice + "";
        // The sell label is a third of the hive price, rounded down; a price of 100 shows 33.
        SellButtonCost.text = Mathf.FloorToInt(((float)_hivePrefab.GetPrice / 3)) + "";
        SetToggleInfo();
        // No staff opens the staff view (2). Otherwise the hive view (0) opens if another hive
        // fits, or else view 3. For example, 1 staff member with 4 of 4 hives gives view 3.
        if (_apiarybuilding.AssignedStaff.Count == 0) {
            view = 2;
        }
        else {
            if (_apiarybuilding.Hives.Count < _apiarybuilding.MaxhiveCount) {
                view = 0;
            }
            else {
                view = 3;
            }
        }

        // SetView clears viewSet before its first yield, so the refresh coroutine started next
        // waits until the toggle has been switched at end of frame.
        StartCoroutine(SetView(view));
        StartCoroutine(RefreshViewCourutine());
        StartCoroutine(RefreshAmounts());
    }

    private void Start() {
        HeaderInfo.text = BuildingName.text.ToString().ToUpper();
        base.Start();
    }

    public void Show(ApiaryBuilding building) {
        SetData(building);        
        base.Show(building);
    }

    IEnumerator RefreshViewCourutine() {
        yield return new WaitUntil(() => viewSet);
        RefreshView(view);
    }

    IEnumerator SetView(int view) {
        viewSet = false;
        yield return new WaitForEndOfFrame();
        // The view index must be within extendedToggles.
        var toggle = extendedToggles[view];
        toggle.gameObject.GetComponent<Toggle>().isOn = true;
        viewSet = true;
    }


    void Update() {
        HivesAmmount.text = HivesInBuilding();
        // Buy is enabled only while hives are below the maximum, and sell only while at least one
        // hive exists.
        buyButton.interactable = _apiarybuilding.Hives.Count < _apiarybuilding.MaxhiveCount;
        sellButton.interactable = _apiarybuilding.Hives.Count > 0;
        SetToggleInfo();
        base.Update();
    }

    public string HivesInBuilding() {
        var result = _apiarybuilding.Hives.Count;
        return
            "" + LocalizationManager.GetTermTranslation("Hives") + ": " +
            string.Format("({0}/{1})", result, _apiarybuilding.MaxhiveCount);
    }

    public void Buy() {
        // The limit is checked again here, so a call made while full does nothing and leaves the
        // modal open.
        if (_apiarybuilding.Hives.Count < _apiarybuilding.MaxhiveCount) {
            _apiarybuilding.Buy();
            Close();
        }
    }

    public void Sell() {
        _apiarybuilding.Sell();
        Close();
    }


    /// <summary>
    /// Rebuilds the staff pickers: one per assigned staff member, then empty pickers up to
    /// MaxAssignedStaffCount. For example, 1 of 3 assigned gives one filled picker and two empty
    /// ones. Each picker gets RefreshStaff as its callback.
    /// </summary>
    private void Refresh() {
        var numStaffNeeded = Building.MaxAssignedStaffCount;
        _staffPickers = new List<StaffPicker>();
        Staff.RemoveAllChilds(false);
        foreach (var staff in Building.AssignedStaff) {
            _staffPickers.Add(StaffPicker.Instantiate(Staff, this, staff, RefreshStaff, false, "Bees", true));
        }

        for (int i = Building.AssignedStaff.Count; i < numStaffNeeded; i++) {
            _staffPickers.Add(StaffPicker.Instantiate(Staff, this, null, RefreshStaff, false, "Bees", true));
        }
    }

    public void RefreshView(int _view) {
        view = _view;
        switch (view) {
            case 0:
                RefreshAnimals();
                break;
            case 1:
                break;
            case 2:
                Refresh();
                break;

            case 3:
                break;
            default:
                Debug.Log("Bad view number: " + view);
                break;
        }
    }

    public void RefreshAnimals() {
        var animals = (_apiarybuilding).Hives;
        // The first child serves as the template. It is deactivated before the container is
        // cleared, and one active copy is made per hive.
        GameObject resTemplate = AnimalsNormalContainer.GetChild(0).gameObject;
        resTemplate.gameObject.SetActive(false);
        AnimalsNormalContainer.RemoveAllChilds(true);
        for (int i = 0; i < animals.Count(); i++) {
            GameObject item = Instantiate(resTemplate);
            item.gameObject.SetActive(true);
            item.transform.SetParent(AnimalsNormalContainer);
            // SetParent keeps the world transform by default, so the scale is reset to 1 after
            // reparenting.
            item.transform.localScale = new Vector3(1, 1, 1);
        }
    }

    IEnumerator RefreshAmounts() {
        // Loops until its coroutines stop, waiting in unscaled real time, so it keeps ticking even
        // when the time scale is zero.
        while (true) {
            foreach (Transform wItem in Warehouse.transform) {
                Destroy(wItem.gameObject);
            }

            // Both stored resources and stored production resources are listed, each wrapped in a
            // new StoredResource.
            foreach (var wResource in _apiarybuilding.StoredResources.StoredResourcesList) {
                WarehouseListItem.Instantiate(Warehouse,
                    new StoredResource(wResource.Resource, wResource.Amount), null, null,
                    true);
            }

            foreach (var wResPro in _apiarybuilding.StoredProductionResources.StoredResourcesList) {
                WarehouseListItem.Instantiate(Warehouse,
                    new StoredResource(wResPro.Resource, wResPro.Amount), null, null, true);
            }


            AvailableFlowers.RemoveAllChilds(true);
            List<Plant> plantNeededForHoney = new List<Plant>();
            List<Plant> plantUsedForHoney = new List<Plant>();
            // Collects the plant each honey resource needs. Entries without a plant are skipped,
            // and a repeated plant is listed again.
            foreach (var honeyEntity in _apiarybuilding.HoneyResources) {
                if (honeyEntity.NeededPlant != null) {
                    plantNeededForHoney.Add(honeyEntity.NeededPlant);
                }
            }


            foreach (Plant plantIter in plantNeededForHoney) {
                var item = Instantiate(_availableFlowersTogglePrefab);
                item.transform.SetParent(AvailableFlowers, false);
                item.SetData(plantIter.Product.Sprite, null);
                item.GetComponent<Toggle>().isOn = false;
                item.GetComponent<Toggle>().interactable = false;
                // A flower's toggle is on when any non-null hive has a field whose resource plant
                // is that plant. The toggles are display only, because they are not interactable.
                foreach (var field in _apiarybuilding.Hives.Where(hive => hive != null).SelectMany(hive => hive.FieldsForPlant)) {
                    if (plantIter == field.Resource.Plant) {
                        item.GetComponent<Toggle>().isOn = true;
                    }
                }
            }

            yield return new WaitForSecondsRealtime(1f);
        }
    }

    void UpdateToggles(bool value, int toggle) {
    }

    /// <summary>
    /// Called back by the pickers. It unassigns the first assigned staff member, if there is one,
    /// then assigns each picker's current value in order.
    /// </summary>
    void RefreshStaff(Staff s) {
        if (AnimalsBuilding.AssignedStaff.Count > 0) {
            AnimalsBuilding.UnassignStaff(AnimalsBuilding.AssignedStaff[0]);
        }

        foreach (var p in _staffPickers) {
            if (p.Value != null) {
                {
                    AnimalsBuilding.AssignStaff(p.Value);
                }
            }
        }
    }

    public void SetToggleInfo() {
        // Tab labels show counts as assigned over maximum, for example workers [1/3] on toggle 2
        // and hives [2/4] on toggle 0.
        extendedToggles[2].gameObject.GetComponentInChildren<Text>().text = LocalizationManager.GetTermTranslation("AnimalsBuilding.Workers") +
                                                 "  [" + _apiarybuilding.AssignedStaff.Count + "/" + _apiarybuilding.MaxAssignedStaffCount + "]";
        extendedToggles[0].gameObject.GetComponentInChildren<Text>().text = LocalizationManager.GetTermTranslation("Hives") +
                                                 "  [" + _apiarybuilding.Hives.Count + "/" + _apiarybuilding.MaxhiveCount + "]";
    }

    public void AutoFillStaff() {
        foreach(var staff in _staffPickers) {
            // Each picker's AutoFill is passed "Bees" and the building's position.
            staff.AutoFill("Bees", AnimalsBuilding.transform.position);
        }
    }

    public void ButtonAutoAssignStaff() {
        AnimalsBuilding.AutoAssignStaff();
    }
}
