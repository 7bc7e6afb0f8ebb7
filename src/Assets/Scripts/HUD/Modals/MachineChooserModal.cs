/*
 * Lists machines parked in garages that are not inside buildings and match the requested tags and,
 * if given, the machines already chosen, then reports the clicked one to a callback and closes.
 * Choose loads and caches the prefab, places it under the modal layer and calls Show. Show stores
 * the filter settings and builds the rows through RefreshControls, which is also hooked to
 * LogisticManager's OnMachinesChanged; OnDestroy unhooks it. GetMachine applies a similar filter
 * with no UI and returns the first match, preferring higher vehicle power and then lower
 * Destruction. BuyMachine opens the market with the same tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class MachineChooserModal : BuildingModal {
    private MachineListItem _machineListItemPrefab;
    public Action<Machine> _onMachineClick;

    public GameObject MachineListContainer;
    public GameObject NoMachinesMessage;

    /// <summary>
    /// Tag filters: a machine passes when any entry contains its MachineTag as a substring, so an
    /// entry "tractor_small" accepts the tag "tractor".
    /// </summary>
    private string[] type;
    private bool onlyAvailable;
    private List<Machine> otherMachines;
    private bool orchardWork;

    public void Show(Action<Machine> onMachineClick, string[] type, List<Machine> otherMachines = null, bool onlyAvailable = true, bool orchardWork = false) {
        _onMachineClick = onMachineClick;
        // The row prefab is loaded here, so RefreshControls depends on Show having run first.
        _machineListItemPrefab = Resources.Load<MachineListItem>("HUD/MachineListItem");

        this.type = type;
        this.onlyAvailable = onlyAvailable;
        this.otherMachines = otherMachines;
        this.orchardWork = orchardWork;

        RefreshControls();

        Show();
        
        if (LogisticManager.Instance.OnMachinesChanged != null)
            LogisticManager.Instance.OnMachinesChanged += RefreshControls;
    }

    private void RefreshControls()
    {
        // Only machines on a parking spot of a garage whose GarageInsideBuilding is false are
        // candidates, and empty spots are dropped.
        var garages = LogisticManager.Instance.GetAllBuildings<GarageBuilding>().Where(item => item.GarageInsideBuilding == false);
        var garageParkings = garages.SelectMany(item => item.Parkings);
        var allMachines = garageParkings.Where(item => item.Machine != null).Select(item => item.Machine).ToList();

        // Old rows are destroyed before the rebuild so refreshes do not duplicate entries. Unity's
        // Destroy takes effect at the end of the frame.
        foreach (Transform item in MachineListContainer.transform)
        {
            Destroy(item.gameObject);
        }

        // Becomes true once any row is added; the empty-list message stays visible only while it
        // is false.
        var hasNoRelevantMachines = false;

        foreach (var machine in allMachines)
        {
            if (type.Any(s => s.Contains(machine.MachineTag)) == false)
                continue;
            
            if (machine.ReservedByMachinePicker)
                continue;

            if (machine.CanWork == false) continue;

            if (machine.IsWaitingForMachine)
                continue;

            // Busy machines are still listed when onlyAvailable is false.
            if (onlyAvailable && machine.IsBusyExecutingCall)
                continue;

            if (orchardWork && !machine.CanWorkWithOrchard)
                continue;

            // Already-chosen machines of an incompatible type are ignored. Every compatible one
            // must pass all checks below, and the first failed check drops the candidate.
            if (otherMachines != null)
            {
                var skipMachine = false;

                foreach (var otherMachine in otherMachines)
                {
                    if (!machine.CompatibleType(otherMachine))
                        continue;
                    
                    // A chosen vehicle requires a tractor-tagged candidate to match it exactly;
                    // the next check applies the same rule with the roles swapped.
                    if (otherMachine is Assets.Scripts.Machines.Vehicle && machine.VehicleTag.Contains("tractor") && 
                        !otherMachine.VehicleCompatibleWithMachineExactly(machine))
                    {
                        skipMachine = true;
                        break;
                    }

                    if (machine is Assets.Scripts.Machines.Vehicle && otherMachine.VehicleTag.Contains("tractor") &&
                        !machine.VehicleCompatibleWithMachineExactly(otherMachine))
                    {
                        skipMachine = true;
                        break;
                    }
                    
                    // A vehicle candidate must have its MachineTag contained in the chosen
                    // machine's VehicleTag whenever that tag is set.
                    if (machine is Assets.Scripts.Machines.Vehicle && !string.IsNullOrEmpty(otherMachine.VehicleTag) &&
                        otherMachine.VehicleTag.Contains(machine.MachineTag) == false)
                    {
                        skipMachine = true;
                        break;
                    }
                    
                    if (otherMachine.IsValid(machine) == false)
                    {
                        skipMachine = true;
                        break;
                    }
                }

                if (skipMachine)
                    continue;
            }

            var MachineListCollectionGameObject = Instantiate(_machineListItemPrefab);
            // Passing false keeps the row's local layout values when it is placed in the
            // container.
            MachineListCollectionGameObject.transform.SetParent(MachineListContainer.transform, false);

            var MachineListCollection = MachineListCollectionGameObject.GetComponent<MachineListItem>();
            MachineListCollection.SetData(machine, OnMachineListItemClick);
            hasNoRelevantMachines = true;
        }

        NoMachinesMessage.gameObject.SetActive(!hasNoRelevantMachines);
    }

    private void OnMachineListItemClick(Machine machine)
    {

        if (_onMachineClick != null)
            _onMachineClick(machine);

        Close();
    }

    private static MachineChooserModal _prefab;

    private string[] _types;

    /// <summary>
    /// _types is stored after Show so that BuyMachine reopens the market with the same tags.
    /// </summary>
    public static MachineChooserModal Choose(Action<Machine> selected, string[] type,
        List<Machine> otherMachine = null, bool onlyAvailable = true, bool orchardWork = false)
    {
        if (_prefab == null)
            _prefab = Resources.Load<MachineChooserModal>("HUD/MachineChooserModal");

        var modal = Instantiate(_prefab);
        modal.transform.SetParent(GameManager.UIModelView.Modals, false);
        modal.Show(selected, type, otherMachine, onlyAvailable, orchardWork);
        modal._types = type;
        return modal;
    }

    /// <summary>
    /// Walks the tags in order and returns the first qualifying machine for the earliest tag that
    /// has one, or null if none qualifies. Tags are compared by exact equality here, not by
    /// substring as in RefreshControls.
    /// </summary>
    public static Machine GetMachine(string[] types, bool orchardWork = false,
        List<Machine> otherMachine = null) {
        for (var i = 0; i < types.Length; i++)
        {
            var type = types[i];
            var garages = LogisticManager.Instance.GetAllBuildings<GarageBuilding>().Where(item => item.GarageInsideBuilding == false);
            var garageParkings = garages.SelectMany(item => item.Parkings);
            // Non-vehicles count as power 0. For example, vehicles with power 80 and then 60 come
            // before any attachment, and ties go to the lower Destruction.
            var allMachines = garageParkings.Where(item => item.Machine != null).Select(item => item.Machine).OrderByDescending(item => (item as Assets.Scripts.Machines.Vehicle)?.Power ?? 0).ThenBy(item => item.Destruction);

            foreach (var machine in allMachines)
            {
                if (orchardWork && !machine.CanWorkWithOrchard)
                    continue;

                if (type == machine.MachineTag && !machine.IsBusyExecutingCall && !machine.ReservedByMachinePicker && machine.CanWork)
                {
                    // A null or empty list accepts any machine; otherwise at least one chosen
                    // machine's IsValid must accept it.
                    if (otherMachine == null || otherMachine.Count == 0
                        || otherMachine.Where(item => item.IsValid(machine)).Any())
                        return machine;
                }
            }
        }
        return null;
    }

    public void BuyMachine() {
        IsPinned = true;
        MachinesMarketModal.Create(_types, orchardWork);
    }

    /// <summary>
    /// Unhooks RefreshControls so later machine changes do not reach a destroyed modal, then runs
    /// the base cleanup.
    /// </summary>
    public void OnDestroy() {
        if (LogisticManager.Instance.OnMachinesChanged != null)
            LogisticManager.Instance.OnMachinesChanged -= RefreshControls;
        base.OnDestroy();
    }
}
