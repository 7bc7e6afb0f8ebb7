/*
 * A list of given staff that highlights one selected member and passes clicks to a caller's
 * callback. SetData can be called again and again. It rebuilds the rows only when it receives a
 * different list object. Otherwise it just moves the highlight to the new selection and replaces
 * the callback. Clicking a row does not close the modal.
 */
using Assets.Scripts.Buildings;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class StaffToAssignModal : Modal
{
    #region Properties
    private List<Staff> _staffList;
    private Staff _selectedStaff;
    public Action<Staff> _onStaffClick;
    /// <summary>
    /// The rows built from _staffList, kept so the highlight can move without a rebuild.
    /// </summary>
    private List<StaffListItem> _staffLIstItems;

    [Header("HUD Objects")]
    public GameObject StaffListContainer;

    #endregion

    public void SetData(List<Staff> staffList, Staff selectedStaff, Action<Staff> onStaffClick)
    {
        if (_staffLIstItems == null)
        {
            _staffLIstItems = new List<StaffListItem>();
        }

        // This is a reference comparison; items added to the same list object in place do not
        // trigger a rebuild.
        if (_staffList != staffList)
        {
            _staffList = staffList;

            foreach (Transform tr in StaffListContainer.transform)
            {
                Destroy(tr.gameObject);
            }

            _staffLIstItems.Clear();

            foreach (var item in _staffList)
            {
                StaffListItem newStaffListItem = StaffListItem.Instantiate(StaffListContainer.transform, item, OnStaffListItemClick);
                // Matches the previous selection, because _selectedStaff is updated only below;
                // the step below then moves the highlight.
                if (item == _selectedStaff)
                {
                    newStaffListItem.SetSelected(true);
                }
                _staffLIstItems.Add(newStaffListItem);
            }
        }

        if (_selectedStaff != selectedStaff)
        {
            // Clears the old highlight and then marks the row of the new selection; a staff member
            // not in the list stays unhighlighted.
            var alreadySelectedItem = _staffLIstItems.FirstOrDefault(item => item.Staff == _selectedStaff);
            if (alreadySelectedItem != null)
            {
                alreadySelectedItem.SetSelected(false);
            }

            _selectedStaff = selectedStaff;

            alreadySelectedItem = _staffLIstItems.FirstOrDefault(item => item.Staff == _selectedStaff);
            if (alreadySelectedItem != null)
            {
                alreadySelectedItem.SetSelected(true);
            }
        }

        // Replaced on every call, even when nothing else changed.
        _onStaffClick = onStaffClick;
    }

    private void OnStaffListItemClick(Staff staff)
    {
        _onStaffClick?.Invoke(staff);
    }
}
