/*
 * Lists the workers of a staff building and passes clicks on a worker to the callback supplied to
 * Show. Each refresh rebuilds the whole list, and a hire button is added only while beds are free.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class StaffBuildingModal : BuildingModal
{
    private StaffBuilding _staffBuilding;
    public Action<Staff> _onStaffClick;
    
    [Header("HUD Objects")]
    public Text StaffNumberText;
    public GameObject StaffListContainer;
    public Text PriceMonthly;
    public GameObject HireButton;

    public void Show(StaffBuilding b, Action<Staff> onStaffClick)
    {
        _staffBuilding = b;
        _onStaffClick = onStaffClick;
        RefreshControls();
        Show(b);
    }

    private void RefreshControls()
    {
        if (_staffBuilding == null)
        {
            return;
        }
        // Shows the headcount against capacity, for example "3/5".
        StaffNumberText.text = string.Format("{0}/{1}", _staffBuilding.Staff.Count, _staffBuilding.MaxAssignedStaffCount);

        //update price
        string convertedPrice = _staffBuilding.GetMonthly.ToString("#,0", GameManager.NumberFormatter);
        PriceMonthly.text = convertedPrice + " / " + I2.Loc.LocalizationManager.GetTermTranslation("Monthly");

        // Clears the list so that a rebuild does not duplicate entries.
        foreach (Transform child in StaffListContainer.transform)
        {
            Destroy(child.gameObject);
        }

        foreach (var staff in _staffBuilding.Staff)
        {
            StaffListItem.Instantiate(StaffListContainer.transform, 
                staff, 
                OnStaffListItemClick);
        }

        // The hire button is cloned as the last entry. Its scale is reset because SetParent keeps
        // world scale by default.
        if (_staffBuilding.HasAvailableBeds)
        {
            var instance = Instantiate(HireButton);
            instance.transform.SetParent(StaffListContainer.transform);
            instance.SetActive(true);
            instance.transform.localScale = Vector3.one;
        }
    }

    public void RefreshModal()
    {
        RefreshControls();
    }

    /// <summary>
    /// When clicking on a staff from  the list
    /// </summary>
    /// <param name="staff"></param>
    private void OnStaffListItemClick(Staff staff)
    {
        _onStaffClick?.Invoke(staff);
    }

    /// <summary>
    /// When clicking on the hire button, opens the staff hire view of the owner's building.
    /// </summary>
    public void HireButtonOnClick()
    {
        GameManager.UIModelView.ShowOwnersBuildingView(OwnersBuildingModal.StaffHireView);
    }
}
