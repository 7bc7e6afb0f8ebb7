/*
 * Holds one chosen staff member for a modal and shows it as a picker-mode StaffListItem, or an
 * empty placeholder when nothing is chosen. ChooseStaff pins the owning modal and opens
 * StaffChooserModal, whose result arrives in StaffChoosen. StaffChoosen unpins the modal, releases
 * the old staff's ReservedByStaffPicker flag, stores and redraws the new staff, calls the onChoose
 * callback and then reserves the new staff. Clearing goes through the same method with null. On
 * destroy, the reservation is released and any open chooser is closed.
 */
using System;
using System.Collections;
using UnityEngine;

public class StaffPicker : MonoBehaviour
{
    public Staff Value;
    public Transform Container;
    public Transform EmptyContainer;
    private Modal _modal;
    private bool _workingInBuilding;
    /// <summary>
    /// Instantiate overwrites this with its canChooseSeasonal argument, which defaults to false.
    /// </summary>
    private bool CanChooseSeasonal = true;
    private System.Action<Staff> _onChoose; //Do ktorej metody sa zavola (prichod noveho pracovnika)
    private string prefAbility;

    private StaffChooserModal chooserModal;

    public void SetData(Modal modal, Staff s, bool workingInBuilding, System.Action<Staff> onChoose = null)
    {
        Value = s;
        _modal = modal;
        _onChoose = onChoose;
        _workingInBuilding = workingInBuilding;

        // Only hides the placeholder here; Refresh decides what finally shows.
        if (Value != null)
        {
            EmptyContainer.gameObject.SetActive(false);
        }

        Refresh();
    }

    public void ChooseStaff()
    {
        _modal.IsPinned = true;
        chooserModal = StaffChooserModal.Choose(StaffChoosen, true, CanChooseSeasonal, prefAbility);
    }
    /// <summary>
    /// Matches Action&lt;Staff&gt; so it can serve as the row's click callback; the argument is not
    /// used.
    /// </summary>
    private void ChooseStaffInner(Staff s)
    {
        _modal.IsPinned = true;
        chooserModal = StaffChooserModal.Choose(StaffChoosen, true, CanChooseSeasonal, prefAbility);
    }

    public void StaffChoosen(Staff staff)
    {
        if (Value != null)
        {
            Value.ReservedByStaffPicker = false;
        }

        _modal.IsPinned = false;
        Value = staff;
        Refresh();

        // The callback runs before the new staff is marked reserved.
        if (_onChoose != null)
        {
            _onChoose(staff);
        }

        if (Value != null)
        {
            Value.ReservedByStaffPicker = true;
        }
    }

    /// <summary>
    /// Value is nulled first, so StaffChoosen finds nothing left to release and reports null to the
    /// callback.
    /// </summary>
    public void Clear()
    {
        if (Value != null)
        {
            Value.ReservedByStaffPicker = false;
            Value = null;
            StaffChoosen(null);
        }
    }

    /// <summary>
    /// The signature matches the Action&lt;bool&gt; that the row's clear button invokes; the flag
    /// is not read.
    /// </summary>
    public void ClearStaff(bool clear = true)
    {
        if (Value != null)
        {
            Value.ReservedByStaffPicker = false;
            Value = null;
            StaffChoosen(null);
        }
    }

    private void Refresh()
    {
        if (Value != null)
        {
            // A non-empty slot is redrawn later through the coroutine; an empty one is cleared at
            // once.
            this.StartCoroutine(RefreshCoroutine());
        }
        else
        {
            foreach (Transform child in Container)
            {
                Destroy(child.gameObject);
            }
            Container.gameObject.SetActive(false);
            EmptyContainer.gameObject.SetActive(true);
        }
    }

    private IEnumerator RefreshCoroutine()
    {
        foreach (Transform child in Container)
        {
            Destroy(child.gameObject);
        }
        // Destroy takes effect at the end of the frame, so this waits for the old row to be gone
        // before adding the new one.
        yield return new WaitUntil(() => Container.childCount == 0);
        yield return new WaitForEndOfFrame();

        // Value is read again because it may have changed during the waits.
        if (Value != null)
        {
            // Row flags: exhausted panel shown, hire time hidden, action hidden, picker mode on.
            StaffListItem SLI = StaffListItem.Instantiate(Container, Value, ChooseStaffInner, ClearStaff, true, false, false, true, _workingInBuilding);
            Container.gameObject.SetActive(true);
            EmptyContainer.gameObject.SetActive(false);
        }
        else
        {
            Container.gameObject.SetActive(false);
            EmptyContainer.gameObject.SetActive(true);
        }

        yield return new WaitForFixedUpdate();
    }

    /// <summary>
    /// Only fills an empty slot. GetStaff's result goes through StaffChoosen, so reservation and
    /// callback apply just as for a manual choice.
    /// </summary>
    public void AutoFill(string preferedAbility = null, Vector3? target = null)
    {
        if (Value == null)
        {
            StaffChoosen(StaffChooserModal.GetStaff(preferedAbility, target, CanChooseSeasonal));
        }
    }

    private static StaffPicker _prefab;

    public static StaffPicker Instantiate(Transform parent, Modal modal, Staff s = null, System.Action<Staff> onChoose = null, bool canChooseSeasonal = false, string preferedAbility = null, bool workingInBuilding = false)
    {
        if (_prefab == null)
        {
            _prefab = Resources.Load<StaffPicker>("HUD/StaffPicker");
        }

        StaffPicker SP = GameObject.Instantiate(_prefab);
        SP.transform.SetParent(parent, false);
        // SetData and its first Refresh run before the seasonal flag and preferred ability are
        // set; only later chooser calls read those.
        SP.SetData(modal, s, workingInBuilding, onChoose);
        SP.CanChooseSeasonal = canChooseSeasonal;
        SP.prefAbility = preferedAbility;
        
        return SP;
    }

    void OnDestroy()
    {
        if (Value != null)
        {
            Value.ReservedByStaffPicker = false;
        }
        if (chooserModal != null && chooserModal.gameObject != null)
        {
            chooserModal.Close();
        }
    }
}
