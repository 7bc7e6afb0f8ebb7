/*
 * Modal shared by irrigation and scarecrow buildings. Each Show overload fills the cost and range
 * text through its SetData, tells the building to show its range, and then calls base.Show.
 * OnDestroy hides the range of whichever building was set, then runs the base cleanup.
 */
using Assets.Scripts;
using Assets.Scripts.Buildings;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class IrrigationBuildingModal : BuildingModal {
    [Header("HUD Objects")]
    public Transform ResourcesList;

    public Text PriceMonthly;
    public Text RangeText;
    private IrrigationBuilding _irrigationBuilding;
    private ScarecrowBuilding _scareCrowBuilding;

    public void SetData(IrrigationBuilding building) {
        Building = building;
        _irrigationBuilding = building;
        string costText = _irrigationBuilding.GetMonthly.ToString("#,0", GameManager.NumberFormatter);
        PriceMonthly.text = costText + " / " + LocalizationManager.GetTermTranslation("Monthly");
        // The range radius is appended directly after the translated label, with no separator.
        RangeText.text = LocalizationManager.GetTermTranslation("Range") + building.RangeRadius;
    }

    public void SetData(ScarecrowBuilding building) {
        Building = building;
        _scareCrowBuilding = building;
        string costText = _scareCrowBuilding.GetMonthly.ToString("#,0", GameManager.NumberFormatter);
        PriceMonthly.text = costText + " / " + LocalizationManager.GetTermTranslation("Monthly");
        RangeText.text = LocalizationManager.GetTermTranslation("Range") + building.RangeRadius;
    }

    public void Show(IrrigationBuilding building) {
        SetData(building);
        building.ShowRange();
        base.Show(building);
    }

    public void Show(ScarecrowBuilding building) {
        SetData(building);
        building.ShowRange();
        base.Show(building);
    }

    private void OnDestroy() {
        if (_irrigationBuilding != null) {
            _irrigationBuilding.HideRange();
        }

        if (_scareCrowBuilding != null) {
            _scareCrowBuilding.HideRange();
        }

        // The base cleanup still removes the outline copies and clears the building's active-modal
        // flag.
        base.OnDestroy();
    }
}
