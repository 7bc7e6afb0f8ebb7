/*
 * A modal that offers staff buildings as new homes for one staff member. Choose creates it from a
 * cached prefab and calls Show. Show loads the row prefab, fills the list, opens the modal and
 * hides the other modals; OnDestroy shows them again. A click passes the staff header and the
 * chosen building to the caller's callback and closes the modal. When no building qualifies, the
 * callback runs at once with nulls. GetBuildingIfExactOne uses the permanent-staff criteria to
 * find a building that is the only option.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class StaffHouseChooserModal : BuildingModal
{
    #region Prefabs
    private static StaffHouseChooserModal _prefab;

    private StaffHouseListItem _staffHouseListItemPrefab;
    #endregion

    #region Properties
    public Action<StaffHeader, StaffBuilding> _onStaffHouseClick;
    public StaffHeader _staff;

    [Header("HUD Objects")]
    public GameObject StaffHouseListContainer;

    public void Show(Action<StaffHeader, StaffBuilding> selected, bool onlyAvailable, StaffHeader staff)
    {
        _onStaffHouseClick = selected;
        _staff = staff;

        _staffHouseListItemPrefab = Resources.Load<StaffHouseListItem>("HUD/StaffHouseListItem");

        RefreshControls(onlyAvailable);

        base.Show();

        GameManager.UIModelView.HideModals();
    }
    #endregion

    private void RefreshControls(bool onlyAvailable)
    {
        // Seasonal staff see every seasonal building with no further checks. Permanent staff see
        // only non-seasonal buildings that are finished, have free beds and are not waiting for a
        // path.
        var items = LogisticManager.Instance.GetAllBuildings<StaffBuilding>().Where(s => _staff.IsSeasons ? s.IsForSeasons : (!s.IsForSeasons && s.HasAvailableBeds && !s.IsBeingBuilt && !s.IsWaitingForPath));

        foreach (Transform tr in StaffHouseListContainer.transform)
        {
            Destroy(tr.gameObject);
        }

        // True once at least one row has been added, despite the name.
        bool noStaff = false;

        foreach (StaffBuilding item in items)
        {
            if (onlyAvailable)
            {
                // These checks also reach seasonal buildings, which the base filter above does not
                // screen.
                if (item.IsBeingBuilt || !item.HasAvailableBeds || item.IsWaitingForPath)
                    continue;
            }

            noStaff = true;

            StaffHouseListItem newStaffHouseListItem = Instantiate(_staffHouseListItemPrefab);
            newStaffHouseListItem.transform.SetParent(StaffHouseListContainer.transform);
            StaffHouseListItem _staffHouseListItem = newStaffHouseListItem.GetComponent<StaffHouseListItem>();
            _staffHouseListItem.SetData(item, OnStaffHouseListItemClick, _staff);
        }

        if (!noStaff)
            OnStaffHouseListItemClick(null, null);
    }

    private void OnStaffHouseListItemClick(StaffHeader _staff, StaffBuilding building)
    {
        // The _staff parameter hides the field of the same name; the header passed in by the row
        // is forwarded.
        _onStaffHouseClick?.Invoke(_staff, building);
        Close();
    }

    public static StaffHouseChooserModal Choose(Action<StaffHeader, StaffBuilding> selected, StaffHeader staff, StaffBuilding staffbuilding, bool onlyAvailable, Vector3 localPosition)
    {
        if (_prefab == null)
            _prefab = Resources.Load<StaffHouseChooserModal>("HUD/StaffHouseChooserModal");

        StaffHouseChooserModal newStaffChooseModal = Instantiate(_prefab);
        newStaffChooseModal.transform.SetParent(GameManager.UIModelView.Modals, false);
        newStaffChooseModal.Show(selected, onlyAvailable, staff);
        // Runs after Show and shifts the modal 500 units right of its default spot.
        newStaffChooseModal.transform.localPosition = newStaffChooseModal.transform.localPosition + new Vector3(500, 0, 0);
        return newStaffChooseModal;
    }

    public static StaffBuilding GetBuildingIfExactOne
    {
        get
        {
            // Returns a building only when exactly one qualifies; with zero or several, it returns
            // null.
            var items = LogisticManager.Instance.GetAllBuildings<StaffBuilding>().Where(s => !s.IsForSeasons && s.HasAvailableBeds && !s.IsBeingBuilt && !s.IsWaitingForPath);
            if (items.Count() == 1)
                return items.First();
            return null;
        }
    }

    private void OnDestroy()
    {
        if (_prefab != null) Close();
        // Undoes the HideModals call made in Show.
        GameManager.UIModelView.ShowModals();
        base.OnDestroy();
    }
}
