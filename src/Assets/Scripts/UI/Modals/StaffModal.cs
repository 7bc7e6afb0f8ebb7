/*
 * Shows a modal panel for one staff member. Instantiate loads the prefab once, refuses staff that
 * already have a modal open or are external, parents the copy under the modals root and calls
 * Show. Show marks the staff, then fills the name, avatar, shirt, wage and one ability row per
 * ability. It also starts a coroutine that, every real-time second, updates the current action
 * text, icon and delivery section and refreshes the ability rows, while Update handles buttons,
 * energy, storage and the relocate/teleport swap each frame. ModalActive, set in Show and cleared
 * in OnDestroy, is what stops a second modal opening for the same staff.
 */
using Assets.Scripts.Buildings;
using I2.Loc;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class StaffModal : Modal
{
    #region Properties
    /// <summary>
    /// Set once in Show and read by every other method, so Show must run before the first Update.
    /// </summary>
    private Staff _staff;

    [Header("HUD Objects")]
    public Text NameSurname;
    public GameObject AbilitiesContainer;
    public Image Shirt;
    public Image Avatar;
    public Text WageAmount;
    public Text ReleaseDate;
    public Button ReleaseButton;
    public Button RelocateButton, TeleportButton;
    public Text CurrentActionText;
    public Image CurrentActionImage;

    public Image EnduranceBar;

    public RectTransform Storage;
    public RectTransform Action;
    public RectTransform Abilities;
    public RectTransform Delivery;

    public Transform ContainerToFix;

    /// <summary>
    /// A single row for the first stored resource, created once, updated in place, and destroyed
    /// when storage empties.
    /// </summary>
    ResourceListItem _listItem;

    #endregion

    #region Prefabs
    [Header("Prefabs")]
    public GameObject StaffAbilityPrefab;

    /// <summary>
    /// Shared by all instances and loaded on the first Instantiate call.
    /// </summary>
    static StaffModal _prefab;

    float[] dynamicModalHeight = new float[] { 533, 633 };
    #endregion

    public void Show(Staff staff, Modal modal)
    {
        _staff = staff;
        _staff.ModalActive = true;

        base.Show();

        // The container's first child is the row template; hiding it leaves only the cloned rows
        // visible.
        StaffAbilityPrefab = AbilitiesContainer.transform.GetChild(0).gameObject;
        StaffAbilityPrefab.SetActive(false);
        InitControls();

        // Seasonal staff cannot be released by hand, so their date line shows the season's end
        // instead; permanent staff hide that line.
        if (staff.IsSeason)
        {
            ReleaseButton.gameObject.SetActive(false);
            ReleaseDate.text = LocalizationManager.GetTermTranslation("SeasonsHireTo") + TimeManager.DateToString(staff.SeasonsWorkingTo);
        }
        else
            ReleaseDate.gameObject.SetActive(false);

        if (_staff != null)
        {
            _staff.AddOutline();
        }

        // The loop has no exit of its own and stops when this component is destroyed, as Unity
        // coroutines do.
        StartCoroutine(CurrentActionRefresh());
    }

    public Staff GetStaff()
    {
        return _staff;
    }

    void Update()
    {
        // Release stays disabled while the staff member is busy.
        ReleaseButton.interactable = !_staff.IsBusy;

        EnduranceBar.fillAmount = _staff.Energy;

        bool showStorage = false;
        // Only the first entry of the stored list is displayed, even when several resources are
        // held.
        if (_staff.StoredResources != null && _staff.StoredResources.HasAny)
        {
            if (_listItem == null)
            {
                _listItem = ResourceListItem.Instantiate(Storage, _staff.StoredResources.StoredResourcesList[0], null);
            }
            else
            {
                _listItem.SetData(_staff.StoredResources.StoredResourcesList[0], null);
            }

            showStorage = true;
        }
        else if (_listItem != null)
        {
            Destroy(_listItem.gameObject);
        }
        Storage.gameObject.SetActive(showStorage);

        // These set relocate as the default, and the movement check below decides the final state
        // for this frame.
        TeleportButton.gameObject.SetActive(false);
        RelocateButton.gameObject.SetActive(true);

        // For seasonal staff the relocate button keeps whatever interactable state it already had;
        // for others it is enabled only while at home.
        if (!_staff.IsSeason)
        {
            if (_staff.IsHome)
            {
                RelocateButton.interactable = true;
            }
            else
            {
                RelocateButton.interactable = false;
            }
        }

        // Teleport replaces relocate only after more than 0.5 s of continuous movement in unscaled
        // time; at 60 fps that is about 30 frames, and stopping resets the count.
        if (_staff.IsPathMoving || _staff.IsInMovement)
        {
            refreshRelocate += Time.unscaledDeltaTime;
            if (refreshRelocate > 0.5f && _staff.CanBeTeleport)
            {
                RelocateButton.gameObject.SetActive(false);
                TeleportButton.gameObject.SetActive(true);
            }
        }
        else
        {
            refreshRelocate = 0;
            RelocateButton.gameObject.SetActive(true);
            TeleportButton.gameObject.SetActive(false);
        }

        FixBlinkContainersUI(ContainerToFix);
    }

    public override void ShowOnMap()
    {
        GameManager.CameraController.MoveCamera(_staff.transform, true);
    }

    public void Release()
    {
        // Closes the modal right after handing the staff back to the owning building.
        OwnersBuilding.ReleaseStaff(_staff, false);
        Close();
    }

    void InitControls()
    {
        if (_staff != null)
        {
            SetWage();
            NameSurname.text = _staff.FullName;
            if (_staff.Head.Icon != null)
            {
                Avatar.sprite = _staff.Head.Icon;
            }
            Shirt.color = _staff.ShirtColor;

            // Clears old rows before rebuilding so that repeated initialisation does not duplicate
            // them.
            AbilitiesContainer.transform.RemoveAllChilds(true);

            foreach (var item in _staff.Abilities)
            {
                GameObject AbilitiesItem = Instantiate(StaffAbilityPrefab);
                AbilitiesItem.transform.SetParent(AbilitiesContainer.transform, false);
                AbilitiesItem.SetActive(true);
                AbilitiesListItem _abilityItem = AbilitiesItem.GetComponent<AbilitiesListItem>();
                // Passing SetWage lets a row update the wage label after it changes an ability.
                _abilityItem.SetData(_staff, item.Key, SetWage);
            }
        }
    }

    public void RefreshControls()
    {

        if (_staff != null)
        {
            // Skips the hidden template and any child without an AbilitiesListItem.
            foreach (Transform item in AbilitiesContainer.transform)
            {
                var ability = item.GetComponent<AbilitiesListItem>();
                if (ability == null || !ability.gameObject.activeSelf)
                    continue;

                ability.Refresh();
            }
        }
    }

    void SetWage()
    {
        WageAmount.text = _staff.Wage.ToString("0");
    }

    public void Relocate()
    {
        // The chooser's header argument is ignored; only the chosen building goes to
        // RelocateStaff, and the modal's position is passed along.
        StaffHouseChooserModal.Choose((StaffHeader h, StaffBuilding s) => { RelocateStaff(_staff, s); }, _staff.Header, null, false, this.transform.localPosition);
    }

    public void Teleport()
    {
        _staff.Teleport();
    }

    float refreshRelocate;

    public void RelocateStaff(Staff staff, StaffBuilding staffBuilding)
    {
        if (staffBuilding == null)
            return;

        // IsHome is read before the home changes, so only staff who were at home and idle are
        // physically moved; a null building means nothing changes.
        var wasHome = staff.IsHome;
        if (staff.Home != null)
            staff.Home.Staff.Remove(staff);

        staff.Home = staffBuilding;

        if (staff.Home != null)
            staff.Home.Staff.Add(staff);

        if (wasHome && !staff.IsBusy)
            staff.RelocateStaffVoid();


        // Refreshes the owner's staff-building view so its lists match the new assignment.
        OwnersBuilding.RefreshStaffBuildingModal();
    }

    bool IsHeadCamEnabled;

    public void SetHeadCam()
    {
        // Each call flips the mode: the first follows the staff's head, the next breaks the
        // follow.
        IsHeadCamEnabled = !IsHeadCamEnabled;

        if (IsHeadCamEnabled)
        {
            GameManager.CameraController.SetHeadCam(_staff);
        }
        else
        {
            GameManager.CameraController.BreakFollow();
        }

    }

    public static StaffModal Instantiate(Staff staff, Modal modal = null)
    {
        if (_prefab == null)
            _prefab = Resources.Load<StaffModal>("HUD/StaffModal");

        // Returns null instead of a second modal, so callers must handle null.
        if (staff.ModalActive || staff.ExternalStaff) return null;

        StaffModal newStaffModal = Instantiate(_prefab);
        newStaffModal.transform.SetParent(GameManager.UIModelView.Modals, false);

        newStaffModal.Show(staff, modal);

        return newStaffModal;
    }

    IEnumerator CurrentActionRefresh()
    {
        while (true)
        {

            string actionS = null;

            // This result alone controls whether the action section is shown, independent of the
            // text built below.
            bool callFound = _staff.StaffCurrentAction();

            if (_staff.staffAction == StaffAction.None || _staff.staffAction == StaffAction.StaffWondering)
            {
                CurrentActionImage.gameObject.SetActive(false);
            }
            else
            {
                // The term key comes from the enum name, and the building name or field state is
                // appended with no separator.
                actionS = LocalizationManager.GetTermTranslation("Staff." + _staff.staffAction);
                if (_staff.ActionBuilding != null)
                {
                    actionS += _staff.ActionBuilding.DisplayName;
                    CurrentActionImage.transform.GetChild(0).GetComponent<Image>().sprite = _staff.ActionBuilding.GetIconSmall;
                    CurrentActionImage.gameObject.SetActive(true);
                }
                else if (_staff.ActionField != null)
                {
                    actionS += _staff.ActionField.LocalizedState;
                    CurrentActionImage.transform.GetChild(0).GetComponent<Image>().sprite = _staff.GetStaffWorkingFieldIcon();
                    CurrentActionImage.gameObject.SetActive(true);
                }
                else
                {
                    CurrentActionImage.gameObject.SetActive(false);
                }
            }


            // Ability rows are refreshed here once per second rather than every frame.
            RefreshControls();

            CurrentActionText.text = actionS;
            Action.gameObject.SetActive(callFound);
            Delivery.gameObject.SetActive(_staff.HasDeliveryPackage);

            // A real-time wait keeps updates running while game time is paused or scaled.
            yield return new WaitForSecondsRealtime(1);

        }

    }


    public void ShowActionModal()
    {
        // A building takes precedence over a field, matching the order used in the coroutine.
        if (_staff.ActionBuilding != null)
        {
            _staff.ActionBuilding.ShowModal();
        }
        else if (_staff.ActionField != null)
        {
            _staff.ActionField.ShowModal();
        }
    }

    public void OnClickDelivery()
    {
        // Does nothing when no package is carried.
        if (!_staff.HasDeliveryPackage)
            return;
        _staff.SetDeliveryPackage(false, true);
    }

    private void OnDestroy()
    {
        // Clearing the flag lets Instantiate open a modal for this staff member again.
        _staff.ModalActive = false;

        if (_staff != null)
        {
            _staff.RemoveOutline();
        }
    }
}
