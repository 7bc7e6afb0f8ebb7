/*
 * A modal that lists pickable staff from every staff building, and two static helpers that pick a
 * staff member without any UI. Choose creates the modal from a cached prefab, stores the seasonal
 * permission and preferred ability, then calls Show. Show rebuilds the list and subscribes to
 * LogisticManager's staff-changed event, so the list rebuilds whenever staff change. OnDestroy
 * removes that subscription. A click or Clear passes the chosen staff, or null, to the caller's
 * callback and then closes the modal. GetStaff and GetStaffInner rank staff by ability level and
 * by home distance to a target.
 */
using Assets.Scripts.Buildings;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class StaffChooserModal : BuildingModal
{
    #region Properties
    /// <summary>
    /// Caller's callback; it receives the picked staff, or null from Clear.
    /// </summary>
    public Action<Staff> _onStaffClick;

    public bool CanChooseSeasonal;

    [Header("HUD Objects")]
    public GameObject StaffListContainer;
    public GameObject NoStaffMessage;

    public Toggle pernamentToggle;
    public Toggle seasonsToggle;
    #endregion

    #region Fields

    /// <summary>
    /// Ability to sort first in the list; null keeps the plain seasonal-first order.
    /// </summary>
    private string prefAbility;
    #endregion

    #region Prefabs
    private static StaffChooserModal _prefab;

    public void Show(Action<Staff> onStaffClick)
    {
        _onStaffClick = onStaffClick;

        // The list is filled before base.Show, so the modal opens already populated.
        RefreshControls();

        base.Show();

        // Paired with the unsubscribe in OnDestroy.
        LogisticManager.Instance.OnStaffChanged += RefreshControls;
    }

    public void RefreshToggle()
    {
        RefreshControls();
    }

    private void RefreshControls()
    {
        List<StaffBuilding> staffBuildings = LogisticManager.Instance.GetAllBuildings<StaffBuilding>();
        var staffList = staffBuildings.SelectMany(item => item.Staff).ToList();

        // Puts seasonal staff ahead of permanent staff; OrderByDescending is stable, so each group
        // keeps its building order.
        var staffListList = staffList.OrderByDescending(s => s.IsSeason ? 1 : 0);


        // Every old row is destroyed before the list is rebuilt, so rebuilds never stack duplicate
        // rows.
        foreach (Transform tr in StaffListContainer.transform)
        {
            Destroy(tr.gameObject);
        }

        bool noStaff = true;

        if (prefAbility != null)
        {
            var stafflist = staffListList.Where(s => s.HasAbility(prefAbility));
            stafflist = stafflist.OrderByDescending(s => s.GetAbilityLevel(prefAbility));
            // Union keeps the first occurrence of each staff member, so ability holders come first
            // by level and everyone else follows without duplicates; with levels A=2, C=5 and B
            // lacking the ability, the order is C, A, B.
            var joinedList = stafflist.Union(staffListList).ToList();

            foreach (var item in joinedList)
            {
                // The same three filters run in both branches: the staff must be pickable,
                // seasonal staff need CanChooseSeasonal, and the staff type must match an active
                // toggle.
                if (!item.CanBePicked) continue;

                if (item.IsSeason && !CanChooseSeasonal) continue;

                if ((!seasonsToggle.isOn && item.IsSeason) || (!pernamentToggle.isOn && !item.IsSeason)) continue;



                noStaff = false;

                StaffListItem.Instantiate(StaffListContainer.transform, item, OnStaffListItemClick);
            }
        }
        else
        {
            foreach (var item in staffListList)
            {
                if (!item.CanBePicked) continue;

                if (item.IsSeason && !CanChooseSeasonal) continue;

                if ((!seasonsToggle.isOn && item.IsSeason) || (!pernamentToggle.isOn && !item.IsSeason)) continue;



                noStaff = false;

                StaffListItem.Instantiate(StaffListContainer.transform, item, OnStaffListItemClick);
            }
        }

        // The empty-list message shows only when every staff member was filtered out, or when
        // there are no staff at all.
        NoStaffMessage.gameObject.SetActive(noStaff);
    }

    private void OnStaffListItemClick(Staff staff)
    {
        _onStaffClick?.Invoke(staff);
        Close();
    }

    public void Clear()
    {
        // Passing null lets the caller remove the current assignment.
        _onStaffClick?.Invoke(null);
        Close();
    }

    public static StaffChooserModal Choose(Action<Staff> selected, bool onlyAvailable = true, bool canChooseSeasonal = false, string preferedAbility = null)
    {
        // The prefab is loaded once and then shared by every instance through the static field.
        if (_prefab == null)
            _prefab = Resources.Load<StaffChooserModal>("HUD/StaffChooserModal");

        StaffChooserModal newStaffChooseModal = Instantiate(_prefab);
        newStaffChooseModal.transform.SetParent(GameManager.UIModelView.Modals, false);
        // These fields must be set before Show, because RefreshControls reads them during Show.
        newStaffChooseModal.CanChooseSeasonal = canChooseSeasonal;
        newStaffChooseModal.prefAbility = preferedAbility;
        newStaffChooseModal.Show(selected);
        return newStaffChooseModal;
    }

    public static Staff GetStaff(string preferedAbility = null, Vector3? target = null, bool allowSeason = false)
    {
        Staff staff = null;

        // Seasonal staff are tried first; the search falls back to permanent staff only when it
        // finds no seasonal one.
        if (allowSeason)
            staff = GetStaffInner(preferedAbility, target, true);

        if (staff == null)
            staff = GetStaffInner(preferedAbility, target, false);

        return staff;
    }

    public static Staff GetStaffInner(string preferedAbility = null, Vector3? target = null, bool allowSeason = false)
    {
        List<StaffBuilding> staffBuildings = LogisticManager.Instance.GetAllBuildings<StaffBuilding>();

        Staff preferedStaff = null;
        Staff nearStaff = null;

        // A seasonal search always ranks by the "Seasons" ability and ignores the caller's
        // preferred ability.
        if (allowSeason) preferedAbility = "Seasons";

        var temp = staffBuildings.OrderByDescending(x => x.IsForSeasons ? 1 : 0);

        foreach (var staffBuilding in temp)
        {
            // Only buildings whose seasonal flag matches allowSeason are searched.
            if (!staffBuilding.IsForSeasons && allowSeason) continue;
            if (staffBuilding.IsForSeasons && !allowSeason) continue;

            foreach (Staff staff in staffBuilding.Staff)
            {
                if (!staff.CanBePicked) continue;

                if (preferedAbility != null)
                    if (preferedStaff == null || staff.GetAbilityLevel(preferedAbility) > preferedStaff.GetAbilityLevel(preferedAbility))
                        preferedStaff = staff;

                if (target != null)
                    if (nearStaff == null || (staff.Home.transform.position - target.Value).sqrMagnitude < (nearStaff.Home.transform.position - target.Value).sqrMagnitude)
                        nearStaff = staff;

                // With neither a preferred ability nor a target, the first pickable staff member
                // is returned at once.
                if (preferedStaff == null && nearStaff == null)
                    return staff;
            }

            // With a target and no preferred ability, the nearest staff member of the first
            // building that has pickable staff wins; later buildings are never checked.
            if (preferedStaff == null && nearStaff != null)
                return nearStaff;
        }

        // The best ability holder wins only when their level is above zero; at level 0 the nearest
        // staff member is returned instead. When nothing is pickable, the result is null.
        if (nearStaff == null || (preferedAbility != null && preferedStaff.GetAbilityLevel(preferedAbility) > 0))
            return preferedStaff;

        return nearStaff;
    }

    public void Hire()
    {
        // Sets IsPinned before the owners building hire view opens.
        IsPinned = true;
        GameManager.UIModelView.ShowOwnersBuildingView(OwnersBuildingModal.StaffHireView);
    }
    #endregion

    private void OnDestroy()
    {
        // Stops LogisticManager from calling RefreshControls on this destroyed modal.
        LogisticManager.Instance.OnStaffChanged -= RefreshControls;

        base.OnDestroy();
    }
}
