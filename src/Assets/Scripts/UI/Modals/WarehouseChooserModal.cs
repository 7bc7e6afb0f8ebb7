/*
 * A modal that lists warehouses holding a given resource and returns the one picked. Choose
 * creates it from a cached prefab and calls Show. Show loads the row prefab, fills the list, opens
 * the modal and hides the other modals; OnDestroy shows them again. A click passes the warehouse
 * to the callback and closes the modal. When no warehouse qualifies, the callback receives null
 * immediately.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class WarehouseChooserModal : BuildingModal
{
    #region Prefabs
    private static WarehouseChooserModal _prefab;

    private WarehouseBuildingListItem _warehouseBuildingListItemPrefab;
    #endregion

    #region Properties
    public Action<WarehouseBuilding> _onWarehouseClick;

    [Header("HUD Objects")]
    public GameObject WarehousesListContainer;

    public void Show(Action<WarehouseBuilding> selected, bool onlyAvailable, Resource r, WarehouseBuilding except = null)
    {
        _onWarehouseClick = selected;

        _warehouseBuildingListItemPrefab = Resources.Load<WarehouseBuildingListItem>("HUD/WarehouseBuildingListItem");

        // The list is filled before base.Show, so the empty case can close the modal at once.
        RefreshControls(onlyAvailable, r, except);

        base.Show();

        GameManager.UIModelView.HideModals();
    }
    #endregion

    private void RefreshControls(bool onlyAvailable,Resource r, WarehouseBuilding except = null)
    {
        var items = LogisticManager.Instance.GetAllWarehouseBuildingsByResources(r);

        foreach (Transform tr in WarehousesListContainer.transform)
        {
            Destroy(tr.gameObject);
        }

        // True once a row has been added, despite the name.
        bool noStaff = false;

        foreach (WarehouseBuilding item in items)
        {
            if (onlyAvailable)
            {
                // Available means finished, able to store at least 0 more units, and not waiting
                // for a path.
                if (item.IsBeingBuilt || !item.HasStorageCapability(0f) || item.IsWaitingForPath)
                    continue;
            }

            // The excluded warehouse is skipped whether or not onlyAvailable is set.
            if (item == except)
                continue;

            noStaff = true;

            WarehouseBuildingListItem newWarehouseBuildingListItem = Instantiate(_warehouseBuildingListItemPrefab);
            newWarehouseBuildingListItem.transform.SetParent(WarehousesListContainer.transform);
            WarehouseBuildingListItem _WarehouseBuildingListItem = newWarehouseBuildingListItem.GetComponent<WarehouseBuildingListItem>();
            _WarehouseBuildingListItem.SetData(item, OnWarehouseBuildingListItemClick);
        }

        if (!noStaff)
            OnWarehouseBuildingListItemClick(null);
    }

    private void OnWarehouseBuildingListItemClick(WarehouseBuilding building)
    {
        _onWarehouseClick?.Invoke(building);
        Close();
    }

    public static WarehouseChooserModal Choose(Action<WarehouseBuilding> selected, bool onlyAvailable, Resource r, WarehouseBuilding except = null)
    {
        if (_prefab == null)
            _prefab = Resources.Load<WarehouseChooserModal>("HUD/WarehouseChooserModal");

        WarehouseChooserModal newStaffChooseModal = Instantiate(_prefab);
        newStaffChooseModal.transform.SetParent(GameManager.UIModelView.Modals, false);
        newStaffChooseModal.Show(selected, onlyAvailable, r, except);
        // Applied after Show, moving the modal 500 units to the right.
        newStaffChooseModal.transform.localPosition = newStaffChooseModal.transform.localPosition + new Vector3(500, 0, 0);
        return newStaffChooseModal;
    }

    private void OnDestroy()
    {
        if (_prefab == null) Close();
        // Undoes the HideModals call made in Show.
        GameManager.UIModelView.ShowModals();
        base.OnDestroy();
    }
}
