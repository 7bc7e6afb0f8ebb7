/*
 * Shows one machine's details and its actions: name, description, durability, staff aboard, power
 * and size, with buttons to repair, renovate, repark, sell and teleport. Instantiate is the entry
 * point. It refuses machines whose modal is already open or that are external, and it redirects a
 * broken machine to the broken machine linked to it through sockets. Otherwise it loads the cached
 * prefab and calls Show. Show marks Machine.ModalActive, fills the fields, outlines the machine
 * and starts a coroutine that refreshes the controls every real-time second; OnDestroy clears the
 * flag and the outline.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Linq;
using Assets.Scripts;
using I2.Loc;
using Assets.Scripts.Machines;

public class MachineModal : Modal {
    public Machine Machine;
    private Modal _modal;

    [Header("HUD Objects")]
    public Text Name;
    public Text Description;
    public Image Avatar;
    public Text Price;

    public Button CallMechanicButton;
    public Button CallMechanicRenovationButton;
    public GameObject WaitingForMechanic;
    public Button ReparkButton;
    public Button SellButton;
    public GameObject BottomButtons;
    public GameObject BottomTeleportButtons;

    public Image EnduranceBar;
    public Transform MachineAttachedStaff;
    public Text MachineStaffText;
    public Text PowerAndSizeText;

    private static MachineModal _prefab;
    private static MachineModal _prefabExternal;

    public void Show(Machine machine, Modal modal) {
        Machine = machine;
        _modal = modal;
        // The flag is set first so that Instantiate refuses a second modal for this machine.
        // OnDestroy resets it.
        Machine.ModalActive = true;

        Show();

        // External machines get only the base Show, with no field fill, outline or refresh loop.
        if (Machine.ExternalMachine)
            return;

        InitControls();

        Machine.SetOutline(2);

        StartCoroutine(CurrentActionRefresh());
    }

    public string PowerAndSize { get {
            // Vehicles show their own Power and other machines the power they require. For
            // example, a vehicle of power 80 and size 3 reads as the translated MachinePower term
            // plus ": 80, " and then the MachineSize term plus ": 3".
            var str = Machine is Assets.Scripts.Machines.Vehicle ? LocalizationManager.GetTermTranslation("MachinePower") + ": " + (Machine as Assets.Scripts.Machines.Vehicle).Power
                : LocalizationManager.GetTermTranslation("MachinePowerRequire") + " - " + Machine.RequirePower;
            str += ", " + LocalizationManager.GetTermTranslation("MachineSize") + ": " + Machine.Size;
            return str;
        } }

    public override void ShowOnMap() {
        GameManager.CameraController.MoveCamera(Machine.transform, true);
    }

    private void InitControls() {
        if (Machine != null) {
            Name.text = Machine.DisplayName;
            Description.text = Machine.LocalizedDescription;
            Avatar.sprite = Machine.Image;

            MachineStaffText.text = string.Empty;

            MechanicRenovationButtonRefresh();
            MechanicFixButtonRefresh();

            ReparkButton.interactable = Machine.IsParked && !Machine.IsBusyExecutingCall;

            PowerAndSizeText.text = PowerAndSize;
        }
    }

    public void CallMechanic() {
        Machine.CallMechanic();
    }

    public void CallMechanicRenovation() {
        Machine.CallMechanicRenovation();
    }

    public void MechanicRenovationButtonRefresh() {

        // The renovation button appears only once Destruction reaches RenovationMinDestruction. It
        // is clickable only when the machine is parked, idle, not broken and not waiting for a
        // mechanic, and the wallet's Cash covers the cost.
        var enabled = Machine.Destruction >= Machine.RenovationMinDestruction;
        CallMechanicRenovationButton.gameObject.SetActive(enabled);

        if (enabled == false)
            return;

        var moneyForMechanicRenovation = Machine.RenovationCost();

        CallMechanicRenovationButton.interactable = Machine.IsParked && !Machine.IsBusyExecutingCall && !Machine.IsBroken && !Machine.IsWaitingForMechanic
                                                    && GameManager.Wallet.Cash >= moneyForMechanicRenovation;
        // The cost label is taken as the button's fourth child (index 3), so reordering the
        // prefab's children changes what this finds.
        var textCost = CallMechanicRenovationButton.transform.GetChild(3).GetComponent<Text>();
        textCost.text = $"{moneyForMechanicRenovation}";
    }

    public void MechanicFixButtonRefresh() {
        var moneyForMechanicFix = Machine.FixCost();
        // The fix button is clickable only for a broken machine. While a mechanic is awaited, the
        // button is hidden and the waiting indicator is shown instead.
        var callButtonInteractable = Machine.IsBroken && !Machine.IsWaitingForMechanic;
        CallMechanicButton.interactable = callButtonInteractable;
        CallMechanicButton.gameObject.SetActive(!Machine.IsWaitingForMechanic);
        WaitingForMechanic.SetActive(Machine.IsWaitingForMechanic);
        var textCost = CallMechanicButton.transform.GetChild(3).GetComponent<Text>();
        textCost.text = $"{moneyForMechanicFix}";
    }

    public void Repark() {
        // A machine out of its parking and not on a call is sent back to it, and a parked idle
        // machine gets a garage chooser. A busy machine is left alone.
        if (Machine.IsParked == false && Machine.IsBusyExecutingCall == false) {
            Machine.PutMachineToParking();
        }
        else if (Machine.IsParked && !Machine.IsBusyExecutingCall) {
            GarageChooserModal.Choose(g => GarageChoosen(g), true, Machine);
        }
    }

    void GarageChoosen(GarageBuilding foundGarage) {
        // A null garage is reported with the no-empty-garage message and nothing moves.
        if (foundGarage == null) {
            MessagesManager.Instance.AddMessage(true, LocalizationManager.GetTermTranslation("MESSAGE.Repark.NoEmptyGarage"));
            return;
        }

        var newGarageParking = foundGarage.SpawnMachine(Machine);
        // Only when the new garage returns a parking spot is the old spot cleared and the machine
        // and new spot linked to each other; otherwise the machine stays where it was.
        if (newGarageParking != null) {
            Machine.GarageParking.Machine = null;
            Machine.GarageParking = newGarageParking;
            Machine.PutMachineToParking();
            newGarageParking.Machine = Machine;
        }
    }

    /// <summary>
    /// Loops until the modal is destroyed, because a coroutine stops with its MonoBehaviour. It
    /// waits in real-time seconds so updates continue when Time.timeScale is zero.
    /// </summary>
    IEnumerator CurrentActionRefresh() {
        while (true) {
            EnduranceBar.fillAmount = Machine.CurrentDurability;
            // fillAmount is clamped to 0–1 and reused as the blend factor, so a durability of 0.25
            // gives a color a quarter of the way from WrongColor to GoodColor.
            EnduranceBar.color = Color.Lerp(GameManager.WrongColor, GameManager.GoodColor, EnduranceBar.fillAmount);
            MechanicFixButtonRefresh();
            MechanicRenovationButtonRefresh();
            ReparkButton.interactable = Machine.IsParked && !Machine.IsBusyExecutingCall;
            SellButton.interactable = Machine.IsParked && !Machine.IsBusyExecutingCall;

            var actionS = string.Empty;
            var staffNumber = 0;

            MachineAttachedStaff.transform.RemoveAllChilds();
            var hasStaffAtached = false;
            if (Machine.IsParked == false) {
                // The first child is kept hidden and serves as the template that each staff icon
                // is cloned from.
                var firstChild = MachineAttachedStaff.transform.GetChild(0).gameObject;
                firstChild.gameObject.SetActive(false);
                var socketsWithStaff = Machine.StaffSockets.Where(item => item.HasStaffAttached && !item.AttachedStaff.ExternalStaff);
                foreach (var socket in socketsWithStaff) {
                    if (socket.AttachedStaff.ExternalStaff) continue;
                    var staffIconInMachineModal = Instantiate(firstChild);
                    staffIconInMachineModal.transform.SetParent(MachineAttachedStaff.transform, false);
                    staffIconInMachineModal.SetActive(true);
                    staffIconInMachineModal.transform.GetChild(0).GetChild(0).GetComponent<Image>().sprite = socket.AttachedStaff.Head.Icon;
                    staffIconInMachineModal.transform.GetChild(0).GetChild(1).GetComponent<Image>().color = socket.AttachedStaff.ShirtColor;
                    // The counter is copied so each click lambda captures its own index rather
                    // than the final count.
                    var staffIndex = staffNumber;
                    staffIconInMachineModal.GetComponent<Button>().onClick.AddListener(() => OnStaffClick(staffIndex));
                    staffNumber++;
                }
                if (socketsWithStaff.Count() > 0) {
                    actionS = LocalizationManager.GetTermTranslation("StaffWorkingInMachine");
                    hasStaffAtached = true;
                }
                // A moving machine with no own staff aboard and no call may be reparked, which
                // overrides the parked-only rule set above.
                if (!hasStaffAtached && !Machine.IsBusyExecutingCall) {
                    ReparkButton.interactable = true;
                }
            }

            // Teleport-capable vehicles swap the normal bottom buttons for the teleport row.
            var canBeTeleport = Machine is Assets.Scripts.Machines.Vehicle ? (Machine as Assets.Scripts.Machines.Vehicle).CanBeTeleport : false;
            BottomButtons.gameObject.SetActive(!canBeTeleport);
            BottomTeleportButtons.gameObject.SetActive(canBeTeleport);

            MachineStaffText.text = actionS;
            MachineAttachedStaff.transform.parent.gameObject.SetActive(hasStaffAtached);

            PowerAndSizeText.text = PowerAndSize;
            yield return new WaitForSecondsRealtime(1f);
        }
    }

    IEnumerator TeleportRefresh() {
        while (true) {
            var canBeTeleport = Machine is Assets.Scripts.Machines.Vehicle ? (Machine as Assets.Scripts.Machines.Vehicle).CanBeTeleport : false;
            BottomTeleportButtons.gameObject.SetActive(canBeTeleport);
            yield return new WaitForSecondsRealtime(1f);
        }
    }

    public void OnClickTeleport() {
        (Machine as Assets.Scripts.Machines.Vehicle).Teleport();
        if (Machine.ExternalMachine)
            Close();
    }

    public void OnStaffClick(int staffNumber) {
        // Rebuilds the same filtered socket list the icons came from, so an index points to the
        // same staff unless the sockets changed in between. Out-of-range indices are ignored.
        var allSockets = Machine.StaffSockets.Where(item => item.HasStaffAttached && !item.AttachedStaff.ExternalStaff).ToArray();
        if (staffNumber < allSockets.Length) {
            StaffModal.Instantiate(allSockets[staffNumber].AttachedStaff);
        }
    }
    public void Sell() {
        // Opens the market with this machine passed as ExclusiveMachine.
        MachinesMarketModal.Create(ExclusiveMachine: Machine);
    }

    public static MachineModal Instantiate(Machine machine, Modal modal = null) {
        // Returns null without opening anything when this machine's modal is already open or the
        // machine is external.
        if (machine.ModalActive || machine.ExternalMachine) {
            return null;
        }

        // For a machine flagged SetIsBroken, the code first takes a broken machine attached to one
        // of its sockets, then any broken machine holding this one in a socket; the latter wins
        // when both exist.
        if (machine.SetIsBroken) {
            Machine fixerMachine = null;

            foreach (var socket in machine.Sockets) {
                if (socket.HasMachineAttached) {
                    if (socket.AttachedMachine != null && socket.AttachedMachine.IsBroken) {
                        fixerMachine = socket.AttachedMachine;
                    }
                }
            }

            var allMachines = LogisticManager.Instance.Machines;
            foreach (var allMachine in allMachines) {
                if (allMachine.IsBroken == false)
                    continue;

                foreach (var socket in allMachine.Sockets) {
                    if (socket.HasMachineAttached) {
                        if (socket.AttachedMachine != null && socket.AttachedMachine == machine) {
                            fixerMachine = allMachine;
                        }
                    }
                }
            }

            if (fixerMachine != null) {
                // The linked machine goes through the same checks, and the caller gets null
                // instead of a modal.
                Instantiate(fixerMachine, null);
                return null;
            }
        }

        if (machine.ExternalMachine) {
            if (_prefabExternal == null)
                _prefabExternal = Resources.Load<MachineModal>("HUD/MachineModalExternal");
        }
        else {
            if (_prefab == null)
                _prefab = Resources.Load<MachineModal>("HUD/MachineModal");
        }

        var modalTemp = Instantiate(machine.ExternalMachine ? _prefabExternal : _prefab);
        modalTemp.transform.SetParent(GameManager.UIModelView.Modals, false);
        modalTemp.Show(machine, modal);

        return modalTemp;
    }

    private void OnDestroy() {
        // Undoes Show's flag and outline so a new modal can open for this machine.
        Machine.ModalActive = false;
        Machine.RemoveOutline();
    }
}
