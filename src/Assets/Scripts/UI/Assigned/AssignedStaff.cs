/*
 * Shows one row per assignment slot of a building, filling rows with its assigned staff in order
 * and leaving the rest empty. Clicking a row remembers it and opens the shared staff picker, whose
 * callback swaps that row's staff on the building. SetData must run first, since it sets the
 * building.
 */
using System;
using UnityEngine;

public class AssignedStaff : MonoBehaviour
{
    private Building _building;
    private Modal _context;
    private AssignedStaffListItem _lastStaffSelectedToChange;

    [Header("Scene Objects")]
    public GameObject PanelContent;

    [Header("Prefabs")]
    public AssignedStaffListItem AssignedStaffListItemPrefab;

    public void SetData(Building building, Modal context = null)
    {
        _building = building;
        _context = context;

        this.RefreshList();
    }

    private void RefreshList()
    {
        // Old rows are destroyed first so repeated refreshes don't stack rows.
        foreach (Transform child in PanelContent.transform)
        {
            Destroy(child.gameObject);
        }

        int staffCount = _building.MaxAssignedStaffCount;
        for (int i = 0; i < staffCount; i++)
        {
            AssignedStaffListItem newListItem = Instantiate(AssignedStaffListItemPrefab);
            newListItem.transform.SetParent(PanelContent.transform);
            // Example: with a maximum of 3 and two assigned, rows show staff 0, staff 1, then an
            // empty slot.
            newListItem.SetData((i < _building.AssignedStaff.Count) ? _building.AssignedStaff[i] : null, OnItemClick);
        }
    }

    private void OnItemClick(AssignedStaffListItem assignedStaffListItem)
    {
        _lastStaffSelectedToChange = assignedStaffListItem;

        GameManager.UIModelView.StaffToAssignModal.Context = _context;
        GameManager.UIModelView.StaffToAssignModal.SetData(LogisticManager.Instance.Staff, assignedStaffListItem.Staff, OnSelectNewStaff);

        if (!GameManager.UIModelView.StaffToAssignModal.IsVisible)
            GameManager.UIModelView.StaffToAssignModal.Show();
    }

    private void OnSelectNewStaff(Staff selectedStaff)
    {
        // Picking the row's current staff again changes nothing.
        if (selectedStaff == _lastStaffSelectedToChange.Staff)
            return;

        // The old occupant is unassigned before the new one is assigned; choosing null only clears
        // the slot.
        if (_lastStaffSelectedToChange.Staff != null)
            _building.UnassignStaff(_lastStaffSelectedToChange.Staff);

        _lastStaffSelectedToChange.SetData(selectedStaff, OnItemClick);

        if (selectedStaff != null)
            _building.AssignStaff(selectedStaff);
    }
}
