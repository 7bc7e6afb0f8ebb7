/*
 * Modal for a garage. SetData stores the building, and RefreshControls writes the name and monthly
 * cost, then rebuilds one ParkingListItem per parking. The item prefab is loaded once and shared
 * by all instances.
 */
using Assets.Scripts.Buildings;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class GarageModal : BuildingModal {
    [Header("HUD Objects")]
    public Transform ParkingListContainer;

    public Text PriceMonthly;
    private GarageBuilding _garage;
    private static ParkingListItem _parkingListItemPrefab;

    private void Start() {
    }

    public void Show(GarageBuilding building) {
        SetData(building);
        base.Show(building);
    }

    public void SetData(GarageBuilding building) {
        Building = building;
        _garage = building;
        RefreshControls();
    }


    void RefreshControls() {
        if (_parkingListItemPrefab == null) {
            _parkingListItemPrefab = Resources.Load<ParkingListItem>("HUD/ParkingListItem");
        }

        BuildingName.text = Building.DisplayName;
        string costText =
            _garage.GetMonthly.ToString("#,0", GameManager.NumberFormatter);

        PriceMonthly.text = costText + " / " + LocalizationManager.GetTermTranslation("Monthly");

        // Destroy is deferred until the end of the frame, so old items stay in the container
        // alongside the new ones until then.
        foreach (Transform child in ParkingListContainer) {
            Destroy(child.gameObject);
        }

        foreach (var parking in _garage.Parkings) {
            ParkingListItem item = Instantiate(_parkingListItemPrefab);
            item.transform.SetParent(ParkingListContainer);
            ParkingListItem pi = item.GetComponent<ParkingListItem>();
            pi.SetData(parking);
        }
    }
}
