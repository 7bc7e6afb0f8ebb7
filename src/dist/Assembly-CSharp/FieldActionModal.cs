/*
 * Runs a pop-up for starting one field job, such as sowing, plowing or harvesting, either by hand
 * with workers or automatically with a vehicle and an attached machine. Instantiate opens at most
 * one per FieldModal. Show builds the machine rows from the action type, and for seed, fertilizer
 * and chemical jobs ResourceChanged rebuilds them when a resource is picked. A coroutine re-checks
 * stock, pickers and field size every frame to enable the buttons. DoJob hands the chosen staff,
 * vehicles and resource to the Field method for the action, then closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Machines;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Context is the FieldModal passed to Show; its pinned state is saved there and restored in Close.
/// </summary>
public class FieldActionModal
    : Modal
{
    /// <summary>
    /// Created only for Sowing, Fertilizing and Spraying. For other actions it stays null, which
    /// every resource check treats as nothing being needed.
    /// </summary>
    private ResourcePicker _resourcePicker;

    /// <summary>
    /// AutoList holds one machine row per entry of _machinesTypes for automatic mode; ManualList
    /// holds the staff pickers used in manual mode.
    /// </summary>
    public Transform AutoList;
    public Transform ManualList;

    public Transform ResourcePanel;
    public Transform ResourcePicker;

    public Field Field
    {
        get { return _field; }
    }

    protected Field _field;
    protected FieldModal _fieldModal;
    protected Action<Field> Action;

    /// <summary>
    /// AddMachineType fills this in pairs, a vehicle tag then a machine tag, so indexes 0 and 1 are
    /// the first pair and 2 and 3 an optional additional pair. Each entry becomes the row at the
    /// same index in _machinesList.
    /// </summary>
    protected List<string> _machinesTypes;
    /// <summary>
    /// Rebuilt from the staff pickers on every read, keeping only pickers with someone chosen, so a
    /// loop that indexes it rebuilds the list on each access.
    /// </summary>
    protected List<Staff> _manualStaff
    { get { return _staffPickers.Where(item => item.Value != null).Select(item => item.Value).ToList(); } }
    private FieldMachineListItem _fieldMachineListItemPrefab;
    protected List<FieldMachineListItem> _machinesList;
    private List<StaffPicker> _staffPickers;
    private FieldActionType _actionType;

    public Text TextMessage;

    public Button DoJobBtn;
    
    public Button BuyMoreButton;

    public Button AutoFillButtonManually;
    public Button AutoFillButtonAutomatically;

    public I2.Loc.Localize HeaderText;

    public ExtendedToggle AutomaticToggle;
    public ExtendedToggle ManualToggle;

    public Transform TabsContainer;

    public Transform ValidContent;
    public Transform BuyMoreContent;
    public Text BuyMoreMessage;

    /// <summary>
    /// Recomputed every frame in manual mode by CheckIfThereIsAnyFreeStaff and used to enable the
    /// manual auto-fill button.
    /// </summary>
    private bool _hasAnyFreeStaff = false; 
    /// <summary>
    /// Holds the highest staff count Refresh has seen; it only ever grows.
    /// </summary>
    private int _lastTimeStaffNumber = 0;

    
    public void Start()
    {
        base.Start();
        // Switching between automatic and manual empties every machine row and staff picker, so
        // choices are not carried across modes. Instantiate calls Show before Unity runs Start, so
        // both lists already exist here.
        AutomaticToggle.OnChanged = () =>
        {
            foreach (var machine in _machinesList)
            {
                machine.Clear();
            }
            foreach (var staff in _staffPickers)
            {
                staff.Clear();
            }
        };
    }

    public void Show(FieldModal field, FieldActionType type)
    {
        // Glass houses hide the automatic toggle entirely, which leaves only manual work.
        if (field.Field.IsGlassHouse)
        {
            AutomaticToggle.gameObject.SetActive(false);
        }

        // Machines need the larger of the field's X and Z bounds to be at least 30. A 25 by 40
        // field passes; a 25 by 25 field leaves the toggle disabled and shows a tooltip.
        // CheckFieldSizeForAutomatic repeats the same test.
        bool allowMachineUsage =  Mathf.Max(field.Field.Bounds.size.x, field.Field.Bounds.size.z) >= 30f; 
        AutomaticToggle.Toggle.interactable = allowMachineUsage;
        if (!allowMachineUsage)
        {
            var tooltip = AutomaticToggle.gameObject.AddComponent<TooltipInvoker>();
            tooltip.Text = "FieldToSmallForMachines";
        }
        
        // Pins the field modal while this one is open and saves its earlier state so Close can
        // restore it. ActionModalActive stops Instantiate from opening a second modal until
        // OnDestroy clears it.
        Context = field;
        _fieldModal = field;
        _fieldModal.ActionModalActive = true;
        contextPinned = Context.IsPinned;
        Context.IsPinned = true;

        // These must be set before the switch, because AddMachineType appends to _machinesTypes
        // and several branches read the field through _field.
        _machinesTypes = new List<string>();
        _field = field.Field;
        _fieldMachineListItemPrefab = Resources.Load<FieldMachineListItem>("HUD/FieldMachineListItem");
        _machinesList = new List<FieldMachineListItem>();
        _actionType = type;

        switch (_actionType)
        {
            case FieldActionType.Sowing:
                // Sowing adds no machine types here. Rows appear only after a seed is picked and
                // ResourceChanged adds that seed's SowingMachine.
                _resourcePicker = global::ResourcePicker.Instantiate(ResourcePicker, this, typeof(SeedResource), ResourceChanged, _field.IsGlassHouse);
                HeaderText.SetTerm("SowingHeader");
                break;
            case FieldActionType.Cultivating:
                ResourcePanel.gameObject.SetActive(false);
                HeaderText.SetTerm("CultivatingHeader");
                AddMachineType("cultivator");
                break;
            case FieldActionType.Plowing:
                HeaderText.SetTerm("PloughingHeader");
                ResourcePanel.gameObject.SetActive(false);
                AddMachineType("plough");
                break;
            case FieldActionType.Fertilizing:
                HeaderText.SetTerm("FertilizingHeader");
                // ResourceChanged replaces the fertilizer type added below with the picked
                // resource's FertilizingMachine.
                _resourcePicker = global::ResourcePicker.Instantiate(ResourcePicker, this, typeof(FertilizingResource), ResourceChanged, _field.IsGlassHouse);
                AddMachineType("fertilizer");
                break;
            case FieldActionType.Watering:
                HeaderText.SetTerm("WateringHeader");
                ResourcePanel.gameObject.SetActive(false);
                // Tree crops take only a sprinkler. Otherwise one comma-joined tag is added, and
                // RefreshMachinesList splits it so a single row accepts both machine types.
                if (Field.Resource != null && Field.Resource.Plant != null && Field.Resource.Plant.IsTree)
                {
                    AddMachineType("sprinkler");
                }
                else
                {

                    AddMachineType("watering,sprinkler");
                }
                break;
            case FieldActionType.Harvesting:
                HeaderText.SetTerm("HarvestingHeader");
                ResourcePanel.gameObject.SetActive(false);
                // Only HarvestingMachine1 is added here. AddMachineType may also add a second pair
                // from GetAdditionalMachines, which DoAutomatic uses as machine2 and trailer2.
                // _useKisten later gives the chest trailer row extra staff sockets.
                var plant = _field.Resource.Plant;

                if (plant != null)
                {

                    var machine = plant.HarvestingMachine1;

                    if (!string.IsNullOrEmpty(machine))
                    {
                        AddMachineType(machine);
                        if (_field.Resource.Plant.UseKistenForHarvest())
                        {
                            _useKisten = true;
                        }
                    }
                }
                break;
            case FieldActionType.Spraying:
                HeaderText.SetTerm("SprayingHeader");
                _resourcePicker = global::ResourcePicker.Instantiate(ResourcePicker, this, typeof(ChemicalResource), ResourceChanged, _field.IsGlassHouse);
                if (_field.Resource.Plant.IsTree)
                {
                    AddMachineType("orchardsprayer");
                }
                else
                {
                    AddMachineType("sprayer");
                }
                
                break;
            case FieldActionType.Baling:
                HeaderText.SetTerm("BalingHeader");
                ResourcePanel.gameObject.SetActive(false);
                AddMachineType(_field.Resource.Plant.BalingMachine);
                break;
            case FieldActionType.CollectingBales:
                HeaderText.SetTerm("CollectingBalesHeader");
                ResourcePanel.gameObject.SetActive(false);
                AddMachineType(_field.Resource.Plant.CollectingMachine);
                break;
        }

        RefreshMachinesList();

        // Creates one manual staff picker per 90 units of FieldSize area, rounded up. A 30 by 40
        // field gives 1200 / 90 = 13.33, so 14 pickers.
        int num = Mathf.CeilToInt((_field.FieldSize.x * _field.FieldSize.y) / 90f);
        _staffPickers = new List<StaffPicker>();
        string prefix = null;

        // Harvest pickers get a prefix, Orchards for trees and Plants otherwise; AutoFillManual
        // derives the same prefix. Other actions pass null.
        if (isHarvesting() && Field.Resource != null && Field.Resource.Plant != null)
        {
            var currentPlant = Field.Resource.Plant;
            if (currentPlant.IsTree)
            {
                prefix = "Orchards";
            }
            else
            {
                prefix = "Plants";

            }
        }
        
        for (int i = 0; i < num; i++)
        {
            _staffPickers.Add(StaffPicker.Instantiate(ManualList, this, null, null, true, prefix));
        }

        // The coroutine keeps running until Unity destroys this object.
        StartCoroutine(Refresh());

        base.Show();
    }

    /// <summary>
    /// Appends the vehicle that carries the tag, then the tag itself, and repeats the pair for any
    /// additional machine, so a tag with an additional machine adds four entries.
    /// RefreshMachinesList must run afterwards to turn the entries into rows.
    /// </summary>
    public void AddMachineType(string tag)
    {
        var vehicle = Machine.GetVehicleByMachine(tag);
        _machinesTypes.Add(vehicle);
        _machinesTypes.Add(tag);

        var additional = Machine.GetAdditionalMachines(tag);

        if (!string.IsNullOrEmpty(additional))
        {
            var vehicle1 = Machine.GetVehicleByMachine(additional);
            _machinesTypes.Add(vehicle1);
            _machinesTypes.Add(additional);
        }
    }

    /// <summary>
    /// Destroys the existing rows and creates one row per entry in _machinesTypes, in order, which
    /// keeps the indexes of both lists aligned. UpdateMachinesUsage becomes each row's change
    /// callback.
    /// </summary>
    protected void RefreshMachinesList()
    {
        foreach (Transform child in AutoList)
        {
            Destroy(child.gameObject);
        }
        _machinesList.Clear();
        foreach (var machine in _machinesTypes)
        {
            var machineInstance = Instantiate(_fieldMachineListItemPrefab);
            machineInstance.transform.SetParent(AutoList, false);
            var chooseResource = ResourceIsChoose();
            machineInstance.SetData(this, chooseResource, UpdateMachinesUsage, true, OrchardWork, machineType: machine.Split(','));

            // A chest trailer gets ceil(area / 180) staff sockets. For a 30 by 40 field that is
            // 1200 / 180 = 6.67, so 7 sockets.
            if (machine == "chesttrailer" && _useKisten)
            {
                machineInstance.StaffSockets = Mathf.CeilToInt(_field.FieldSize.x * _field.FieldSize.y / 180f);
            }

            _machinesList.Add(machineInstance);
        }     
    }

    /// <summary>
    /// Narrows the partner row once one side of a pair is picked. A chosen machine limits the
    /// vehicle row to its VehicleTag. A chosen vehicle limits the machine row to what
    /// GetMachinesByVehicle returns for the tag stored at the machine row's index. At least two
    /// rows are assumed; the second pair is handled only when more rows exist.
    /// </summary>
    private void UpdateMachinesUsage()
    {
        var machine = _machinesList[0];
        var trailer = _machinesList[1];
        if (trailer.MachinePicker.Value != null && machine.MachinePicker.Value == null)
        {
            var machineVehicle = trailer.MachinePicker.Value.VehicleTag;

            machine.SetData(this, ResourceIsChoose(), UpdateMachinesUsage, true, OrchardWork, machineType: new[] { machineVehicle});
        }

        if (machine.MachinePicker.Value != null && trailer.MachinePicker.Value == null)
        {
            var machines = Machine.GetMachinesByVehicle(machine.MachinePicker.Value.MachineTag, _machinesTypes[1]);
            trailer.SetData(this, ResourceIsChoose(), UpdateMachinesUsage, true, OrchardWork, machineType: machines);
        }

        if (_machinesList.Count > 2)
        {
            var second = _machinesList[2];
            var secondTrailer = _machinesList[3];
            if (secondTrailer.MachinePicker.Value != null && second.MachinePicker.Value == null)
            {
                var secondMachineVehicle = secondTrailer.MachinePicker.Value.VehicleTag;

                second.SetData(this, ResourceIsChoose(), UpdateMachinesUsage, true, OrchardWork, machineType: new[] { secondMachineVehicle });
            }

            if (second.MachinePicker.Value != null && secondTrailer.MachinePicker.Value == null)
            {
                var secondMachines = Machine.GetMachinesByVehicle(second.MachinePicker.Value.MachineTag, _machinesTypes[3]);
                secondTrailer.SetData(this, ResourceIsChoose(), UpdateMachinesUsage, true, OrchardWork, machineType: secondMachines);
            }
        }
    }

    /// <summary>
    /// DoJob is enabled only when any required resource is picked and the stock covers the
    /// rounded-up need. Then, in automatic mode, every row must be filled and the field large
    /// enough. In manual mode, the amounts check must pass, at least one worker must be picked and,
    /// for watering, an irrigation building must be in range.
    /// </summary>
    private IEnumerator Refresh()
    {
        while (true)
        {
            bool enable = true;
            if (_resourcePicker != null && _resourcePicker.Value == null)
            {
                enable = false;
            }
            else
            {
                float logHas = 0;
                float needed = 0;
                // With no resource picker, both amounts stay 0, so the stock test passes.
                if (_resourcePicker != null)
                {
                    // Passes true as the second argument, whereas CheckResourceAmounts passes
                    // false for the same lookup.
                    logHas = LogisticManager.Instance.GetResourceAmount(_resourcePicker.Value.Resource, true);
                    if (_actionType == FieldActionType.Sowing)
                    {
                        needed = _field.GetSeedResourceAmountForSowing(_resourcePicker.Value.Resource as SeedResource);
                    }
                    else if (_actionType == FieldActionType.Fertilizing)
                    {
                        needed = Field.GetResourceAmountForFertilizing(_resourcePicker.Value.Resource as FertilizingResource);
                    }
                    else if (_actionType == FieldActionType.Spraying)
                    {
                        needed = Field.GetResourceAmountForSprying(_resourcePicker.Value.Resource as ChemicalResource);
                    }
                    // The need is rounded up before comparing: a need of 12.2 becomes 13, so a
                    // stock of 12.5 fails.
                    needed = Mathf.Ceil(needed);
                }
                
                if (logHas < needed)
                {
                    enable = false;
                }
                else
                {
                    if (AutomaticToggle.isOn)
                    {
                        enable = CheckMachinesPickedForAutomatic() && CheckFieldSizeForAutomatic();
                    }
                    else
                    {
                        // In manual mode this also redraws the stock message and the buy-more
                        // panel on every frame.
                        enable = CheckResourceAmounts() && _staffPickers.Any(item => item.Value != null);
                        enable = enable && CheckWateringDistance();
                    }
                }
            }
            DoJobBtn.interactable = enable;

            if (AutomaticToggle.isOn)
            {
                // Automatic auto-fill needs at least one row and, when a resource is required, a
                // picked resource.
                AutoFillButtonAutomatically.interactable = AutoList.childCount > 0 && ResourceIsChoose() ? true : false;
            }
            else
            {
                // Manual auto-fill is enabled only while some staff building has someone who is
                // neither busy nor reserved.
                CheckIfThereIsAnyFreeStaff();
                if (LogisticManager.Instance.Staff.Count > _lastTimeStaffNumber)
                {
                    _lastTimeStaffNumber = LogisticManager.Instance.Staff.Count; 
                }

                AutoFillButtonManually.interactable = _hasAnyFreeStaff;
            }

            
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// Returns true when the resource panel is hidden, which is the case for actions that use no
    /// resource. Otherwise it returns true only when a resource has been picked.
    /// </summary>
    public bool ResourceIsChoose()
    {
        if (ResourcePanel.gameObject.activeSelf)
        {
            if (_resourcePicker == null || _resourcePicker.Value == null)
            {
                return false;
            } 
        }
        return true;
    }
   
    /// <summary>
    /// Starts the job in the current mode, then closes the field modal and this one. The close also
    /// happens when DoManual or DoAutomatic returns early because a worker or machine is busy.
    /// </summary>
    public void DoJob()
    {
        if (AutomaticToggle.isOn)
        {
            DoAutomatic(_field);
        }
        else
        {
            DoManual(_field);
        }
        _fieldModal.Close();
        Close();
    }

    /// <summary>
    /// Rebuilds the machine rows from the picked resource's machine tag, which drops earlier
    /// machine picks; a resource without a tag leaves no rows. CheckResourceAmounts then updates
    /// the stock message at once.
    /// </summary>
    private void ResourceChanged(StoredResource resource)
    {
        switch (_actionType)
        {
            case FieldActionType.Sowing:
                _machinesTypes.Clear();
                var s = resource.Resource as SeedResource;
                if (s != null)
                {
                    var machine = s.SowingMachine;
                    if (!string.IsNullOrEmpty(machine))
                    {
                        AddMachineType(machine);
                    }
                }
                RefreshMachinesList();
                break;

            case FieldActionType.Fertilizing:
                _machinesTypes.Clear();
                var f = resource.Resource as FertilizingResource;
                if (f != null)
                {
                    var machine = f.FertilizingMachine;
                    if (!string.IsNullOrEmpty(machine))
                    {
                        AddMachineType(machine);
                    }
                }
                RefreshMachinesList();
                break;

            case FieldActionType.Spraying:
                _machinesTypes.Clear();
                var c = resource.Resource as ChemicalResource;
                if (c != null)
                {
                    var machine = c.SpryingMachine;
                    if (!string.IsNullOrEmpty(machine))
                    {
                        AddMachineType(machine);
                    }
                }
                RefreshMachinesList();
                break;
        }
        CheckResourceAmounts();
    }

    /// <summary>
    /// Returns true when no resource is needed, and false when one is needed but not picked.
    /// Otherwise it compares stock with the rounded-up need. On a shortfall it shows the buy-more
    /// panel, stores the missing amount in _amount for BuyMore, and disables buying when cash is
    /// below LastPrice times that amount. With enough stock it shows the valid panel and the amount
    /// that will be used.
    /// </summary>
    private bool CheckResourceAmounts()
    {
        TextMessage.text = string.Empty;
        if (_resourcePicker == null)
        {
            return true;
        }
        if (_resourcePicker.Value == null)
        {
            return false;
        }

        float logHas = LogisticManager.Instance.GetResourceAmount(_resourcePicker.Value.Resource, false);
        float needed = 0;

        if (_actionType == FieldActionType.Sowing)
        {
            needed = _field.GetSeedResourceAmountForSowing(_resourcePicker.Value.Resource as SeedResource);
        }
        else if (_actionType == FieldActionType.Fertilizing)
        {
            needed = Field.GetResourceAmountForFertilizing(_resourcePicker.Value.Resource as FertilizingResource);
        }
        else if (_actionType == FieldActionType.Spraying)
        {
            needed = Field.GetResourceAmountForSprying(_resourcePicker.Value.Resource as ChemicalResource);
        }

        needed = Mathf.Ceil(needed);

        if (logHas < needed)
        {
            BuyMoreContent.gameObject.SetActive(true);
            ValidContent.gameObject.SetActive(false);
            TextMessage.text = string.Empty;

            var stock = string.Format(I2.Loc.LocalizationManager.GetTermTranslation("CurrentWarehouseState"), _resourcePicker.Value.Resource.AmountWithMeasure(LogisticManager.Instance.GetResourceAmountInWarehouse(_resourcePicker.Value.Resource)));
            var deliver = string.Format(I2.Loc.LocalizationManager.GetTermTranslation("CurrentInDeliverState"), _resourcePicker.Value.Resource.AmountWithMeasure(LogisticManager.Instance.GetResourceAmountInDeliver(_resourcePicker.Value.Resource)));
            var amount = _resourcePicker.Value.Resource.AmountWithMeasure(needed);
            BuyMoreMessage.text = I2.Loc.LocalizationManager.GetTermTranslation("FIELD.NotEnoughResource") + " " + amount + "\n\n" + stock + "\n" + deliver;

            DoJobBtn.interactable = false;

            // Example: a need of 12.4 rounds to 13, so with 10 in stock _amount is 3.
            _amount = (needed - logHas);
            var price = MarketManager.Instance.GetPrices(_resourcePicker.Value.Resource).LastPrice * _amount;
            if (GameManager.Wallet.Cash < price)
            {
                BuyMoreButton.interactable = false;
                BuyMoreMessage.text += "\n\n" + I2.Loc.LocalizationManager.GetTermTranslation("NotEnoughMoney");
            }
            else
            {
                BuyMoreButton.interactable = true;
            }
            BuyMoreButton.transform.GetChild(0).GetComponent<Text>().text = I2.Loc.LocalizationManager.GetTermTranslation("BUTTON.Buy") + "  " + _resourcePicker.Value.Resource.AmountWithMeasure(_amount);
            return false;
        }
        ValidContent.gameObject.SetActive(true);
        BuyMoreContent.gameObject.SetActive(false);
        TextMessage.text = I2.Loc.LocalizationManager.GetTermTranslation("FIELD.EnoughResource") + " " + _resourcePicker.Value.Resource.AmountWithMeasure(needed);
        return true;
    }

    /// <summary>
    /// Buys the shortfall recorded by the last CheckResourceAmounts, rounded up, and charges
    /// LastPrice times the amount Buy reports. Only this modal closes, and only when something was
    /// bought.
    /// </summary>
    public void BuyMore()
    {
        var amount = LogisticManager.Instance.Buy(new StoredResource(_resourcePicker.Value.Resource, Mathf.Ceil(_amount)));
        if (amount > 0)
        {
            float price = MarketManager.Instance.GetPrices(_resourcePicker.Value.Resource).LastPrice * amount;
            GameManager.Wallet.Pay(_resourcePicker.Value.Resource.DisplayName, price, 1);
            Close();
        }
    }

    /// <summary>
    /// Every row needs a machine picked. A chest trailer row with staff pickers needs at least one
    /// worker; any other row needs all of its staff pickers filled. With no rows the loop is
    /// skipped and the result is true.
    /// </summary>
    private bool CheckMachinesPickedForAutomatic()
    {
        foreach (var machine in _machinesList)
        {
            if (machine.Value == null)
            {
                return false;
            }

            if (machine._machineType.Contains("chesttrailer") && machine.StaffPickers.Count > 0)
            {
                int count = 0;
                foreach (var staffPicker in machine.StaffPickers)
                {
                    if (staffPicker.Value != null)
                    {
                        count++;
                    }
                }
                if (count == 0)
                {
                    return false;
                }
            }
            else
            {
                foreach (var staff in machine.StaffPickers)
                {
                    if (staff.Value == null)
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Uses the same 30-unit threshold as Show and includes that threshold in the message.
    /// </summary>
    private bool CheckFieldSizeForAutomatic()
    {
        var result = Mathf.Max(Field.Bounds.size.x, Field.Bounds.size.z) >= 30f;

        if (!result)
        {
            TextMessage.text = I2.Loc.LocalizationManager.GetTermTranslation("FIELD.FieldTooSmallForAutomatic") + " " + 30;
        }

        return result;
    }

    /// <summary>
    /// Only watering is checked. The check passes when the field has an irrigation building in
    /// range. Otherwise it fails and picks one of two messages, depending on whether any irrigation
    /// building exists.
    /// </summary>
    private bool CheckWateringDistance()
    {
        if (_actionType != FieldActionType.Watering)
        {
            return true;
        }

        TextMessage.text = string.Empty;
        if (Field.HasIrrigationBuildingInRage)
        {
            return true;
        }

        if (LogisticManager.Instance.GetAllBuildings<IrrigationBuilding>().Count > 0)
        {
            TextMessage.text =  I2.Loc.LocalizationManager.GetTermTranslation("FIELD.NoWell");
        }
        else
        {
            TextMessage.text = I2.Loc.LocalizationManager.GetTermTranslation("FIELD.ClosestWellIsTooFarAway");
        }

        return false;
    }

    /// <summary>
    /// If any picked worker has become busy since being picked, that picker is cleared and nothing
    /// starts. Otherwise the field is marked as working, each picked worker is marked busy, and the
    /// Field method for the action receives the worker list. Baling and CollectingBales share
    /// CollectingHayPiles.
    /// </summary>
    public virtual void DoManual(Field f)
    {
        foreach (var picker in _staffPickers)
        {
            if (picker.Value != null && picker.Value.IsBusy)
            {
                picker.Clear();
                return;
            }
        }

        f.JobWorking = true;

        for (int index = 0; index < _manualStaff.Count; index++)
        {
            _manualStaff[index].IsBusy = true;
        }

        switch (_actionType)
        {
            case FieldActionType.Sowing:
                f.Sowing(_resourcePicker.Value.Resource as SeedResource, _manualStaff);
                break;
            case FieldActionType.Cultivating:
                f.Cultivating(_manualStaff);
                break;
            case FieldActionType.Plowing:
                f.Plowing(_manualStaff);
                break;
            case FieldActionType.Fertilizing:
                f.Fertilizing(_manualStaff, _resourcePicker.Value.Resource as FertilizingResource);
                break;
            case FieldActionType.Watering:
                f.Watering(_manualStaff);
                break;
            case FieldActionType.Harvesting:
                f.Harvesting(_manualStaff);
                // HarvestAmount is reset to 0 after a harvest starts, in both manual and automatic
                // mode.
                f.HarvestAmount = 0;
                break;
            case FieldActionType.Baling:
            case FieldActionType.CollectingBales:
                f.CollectingHayPiles(_manualStaff);
                break;
            case FieldActionType.Spraying:
                f.Spraying(_manualStaff, _resourcePicker.Value.Resource as ChemicalResource);
                break;
        }
    }

    /// <summary>
    /// Cancels at the first row whose selected staff is busy or whose machine is executing a call,
    /// and clears that row. Rows map by index: 0 is the vehicle, 1 its machine, and 2 and 3 the
    /// additional pair. The first staff picker of a vehicle row is passed as its driver.
    /// </summary>
    public virtual void DoAutomatic(Field f)
    {
        foreach (var picker in _machinesList)
        {
            for (int index = 0; index < picker.SelectedStaff.Count; index++)
            {
                if (picker.SelectedStaff[index].IsBusy)
                {
                    picker.Clear();
                    return;
                }
            }

            if (picker.Value != null && picker.Value.IsBusyExecutingCall)
            {
                picker.Clear();
                return;
            }
        }
        f.JobWorking = true;

        FieldMachineListItem machine = null;
        FieldMachineListItem trailer = null;
        FieldMachineListItem machine2 = null;
        FieldMachineListItem trailer2 = null;
        // Each lookup is guarded, so actions with fewer rows leave the remaining variables null.
        if (_machinesList.Count > 0)
        {
            machine = _machinesList[0];
        }
        if (_machinesList.Count > 1)
        {
            trailer = _machinesList[1];
        }
        if (_machinesList.Count > 2)
        {
            machine2 = _machinesList[2];
        }
        if (_machinesList.Count > 3)
        {
            trailer2 = _machinesList[3];
        }

        for (int i = 0; i < _machinesList.Count; i++)
        {
            for (int j = 0; j < _machinesList[i].SelectedStaff.Count; j++)
            {
                _machinesList[i].SelectedStaff[j].IsBusy = true;
            }
        }

        switch (_actionType)
        {
            case FieldActionType.Sowing:
                f.Sowing(_resourcePicker.Value.Resource as SeedResource, machine.Value as Vehicle, machine.StaffPickers[0].Value, trailer.Value as SowingMachine, trailer.SelectedStaff.ToList());
                break;
            case FieldActionType.Cultivating:
                f.Cultivating(machine.StaffPickers[0].Value, machine.Value as Vehicle, trailer.Value);
                break;
            case FieldActionType.Plowing:
                f.Plowing(machine.StaffPickers[0].Value, machine.Value as Vehicle, trailer.Value);
                break;
            case FieldActionType.Fertilizing:
                f.Fertilizing(machine.StaffPickers[0].Value, machine.Value as Vehicle, trailer.Value, _resourcePicker.Value.Resource as FertilizingResource);
                break;
            case FieldActionType.Watering:
                f.Watering(machine.StaffPickers[0].Value, machine.Value as Vehicle, trailer.Value);
                break;
            case FieldActionType.Spraying:
                f.Spraying(machine.StaffPickers[0].Value, machine.Value as Vehicle, trailer.Value as SprayingMachine, _resourcePicker.Value.Resource as ChemicalResource);
                break;
            case FieldActionType.Harvesting:
                // A potato harvester uses both pairs plus the workers selected on the first
                // machine row. Chest harvesting passes the chest trailer's workers with the first
                // pair. Plants marked DoNotHarvestCrops use only the first pair. Any other harvest
                // sends the additional pair first, then the first pair.
                if (_field.Resource.Plant.HarvestingMachine1.ToLower() == "potatoharvester")
                {
                    f.Harvesting(machine2.StaffPickers[0].Value, machine2.Value as Vehicle, trailer2.Value, machine.StaffPickers[0].Value, machine.Value as Vehicle, trailer.Value, trailer.SelectedStaff.ToList());
                }
                else if (_field.Resource.Plant.UseKistenForHarvest())
                {
                    f.Harvesting(machine.StaffPickers[0].Value, trailer.SelectedStaff, machine.Value as Vehicle, trailer.Value);
                }
                else if (_field.Resource.Plant.DoNotHarvestCrops)
                {
                    f.Harvesting(machine.StaffPickers[0].Value, machine.Value as Vehicle, trailer.Value);
                }
                else
                {
                    f.Harvesting(machine2.StaffPickers[0].Value, machine2.Value as Vehicle, trailer2.Value, machine.StaffPickers[0].Value, machine.Value as Vehicle, trailer.Value);
                }
                f.HarvestAmount = 0;
                break;
            case FieldActionType.Baling:
                f.Baling(machine.StaffPickers[0].Value, machine.Value as Vehicle, trailer.Value);
                break;
            case FieldActionType.CollectingBales:
                f.CollectBales(machine.StaffPickers[0].Value, machine.Value as Vehicle, trailer.Value);
                break;
                
        }
    }

    /// <summary>
    /// Lets each staff picker choose staff relative to the field's position, using the same harvest
    /// prefix as Show.
    /// </summary>
    public void AutoFillManual()
    {
        string prefix = null;

        if (isHarvesting() && Field.Resource != null && Field.Resource.Plant != null)
        {
            var currentPlant = Field.Resource.Plant;
            if (currentPlant.IsTree)
            {
                prefix = "Orchards";
            }
            else
            {
                prefix = "Plants";
            }
        }

        foreach (var picker in _staffPickers)
        {
            picker.AutoFill(prefix, Field.transform.position);
        }
    }

    private bool isHarvesting()
    {
        switch (_actionType)
        {
            case FieldActionType.Harvesting:
                return true;
        }

        return false;
    }

    /// <summary>
    /// Each machine row fills itself relative to the field's position.
    /// </summary>
    public void AutoFillAuto()
    {
        foreach (var picker in _machinesList)
        {
            picker.AutoFill(Field.transform.position);
        }
    }

    /// <summary>
    /// True when the field already holds a tree crop or the picked seed grows a tree. Each machine
    /// row receives this value whenever it is set up.
    /// </summary>
    public bool OrchardWork
    {
        get
        {
            if (_field.Resource != null && _field.Resource.Plant != null && _field.Resource.Plant.IsTree)
            {
                return true;
            }
            if (_resourcePicker != null && _resourcePicker.Value != null && _resourcePicker.Value.Resource != null && _resourcePicker.Value.Resource is SeedResource && (_resourcePicker.Value.Resource as SeedResource).Plant.IsTree)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Loaded on first use and then shared by every later Instantiate call.
    /// </summary>
    private static FieldActionModal prefab = null;

    /// <summary>
    /// Does nothing while the field modal already has an action modal open; Show sets that flag and
    /// OnDestroy clears it.
    /// </summary>
    public static void Instantiate(FieldModal f, FieldActionType action)
    {
        if (prefab == null)
        {
            prefab = Resources.Load<FieldActionModal>("HUD/FieldActionModal");
        }
        if (f.ActionModalActive)
        {
            return;
        }
        var created = Instantiate(prefab);
        created.Show(f, action);
    }

    /// <summary>
    /// Restores the pin state that Show saved before pinning the field modal.
    /// </summary>
    public override void Close()
    {
        base.Close();
        Context.IsPinned = contextPinned;
    }

    private bool contextPinned = false;

    /// <summary>
    /// Stops at the first staff member, in any staff building, who is neither busy nor reserved by
    /// a staff picker.
    /// </summary>
    public void CheckIfThereIsAnyFreeStaff()
    {
        var allStaffBuildings = LogisticManager.Instance.GetAllBuildings<StaffBuilding>();
        _hasAnyFreeStaff = false;

        foreach (var staffBuilding in allStaffBuildings)
        {
            if (_hasAnyFreeStaff)
            {
                break;
            }
            foreach (var staff in staffBuilding.Staff)
            {
                if (staff.IsBusy || staff.ReservedByStaffPicker)
                {
                    continue;
                }
                _hasAnyFreeStaff = true;
                break;
            }
        }
    }

    /// <summary>
    /// Clears the flag so Instantiate can open a new action modal for this field.
    /// </summary>
    private void OnDestroy()
    {
        if (_fieldModal != null)
        {
            _fieldModal.ActionModalActive = false;
        }
    }

    /// <summary>
    /// Set only when harvesting a plant that uses chests; RefreshMachinesList reads it when sizing
    /// the chest trailer row.
    /// </summary>
    private bool _useKisten = false;
    /// <summary>
    /// The shortfall stored by CheckResourceAmounts and bought by BuyMore.
    /// </summary>
    private float _amount;
}
