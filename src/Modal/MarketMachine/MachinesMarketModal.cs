/*
 * Lets the player buy machines offered by the market manager or sell machines they own. The list
 * is filtered by a type dropdown, new/used toggles and constraints passed to Create. Create stores
 * the chooser tags in a static field and calls Show, which restores the tab and any saved filter
 * state; OnModeChanged then starts OnFilterChangedCorutine. On its first run that coroutine fills
 * the dropdown and creates the 3D preview scene, then builds a filtered list that ListCoroutine
 * turns into rows, selecting the first one through OnClickMachine. Buying closes this modal for a
 * garage chooser and reopens a new one once GarageChoosen has paid; selling happens at once, and
 * OnStageChangedAfterSell then trims the list.
 */
#pragma warning disable 649

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Contracts;
using Assets.Scripts.Machines;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class MachinesMarketModal : Modal
{
    public Toggle BuyToggle;

    public Toggle SellToggle;

    public Transform MachinesList;

    public Scrollbar MachinesScroll;

    public Dropdown MachinesTypes;

    public Text TextMessage;

    public Button BuyButton;

    public Button SellButton;

    public Transform PanelMachine;

    public Text TextPrice;

    public Text TextSize;

    public Text TextMachineWorkingSize;

    public Text TextName;

    public Text TextDurability;

    public Text MachineDescription;

    public Text MachinePowerText;

    public Text MachinePowerValue;

    public Transform PurposeList;

    public Transform CompatibleMachines;

    public Toggle MachinesNew;

    public Toggle MachinesUsed;

    public GameObject NoMachineFound;

    public GameObject InfoGameObject;

    public GameObject BottomGameObject;

#region LogicVariables

    /// <summary>
    /// Set to MachineClick in Show; ClickBuyMachine and ClickSellMachine call it with the sell flag
    /// false or true.
    /// </summary>
    private Action<MarketMachine, bool> _onMachineClick;

	private MachinesMarketMiniScene _machinesMarketMiniScene;
	private MarketMachine _selectedMarketMachine;

    /// <summary>
    /// True from Show until GetAvaibleMachinesFun has built the dropdown. While it is true,
    /// ordinary OnModeChanged calls are ignored and the filter coroutine waits.
    /// </summary>
    private bool _showModal;

    private DateTime _lastMarketRandomTime;
	
	/// <summary>
	/// Distinct machine types sorted by localized name. The dropdown indices map onto this list
	/// with an offset of one or two, depending on whether chooser tags are set.
	/// </summary>
	private List<MachineType> availableMachineTypes;
	
	private BuildingSize _machineSize;
	private bool _orchardWork;

    /// <summary>
    /// Static, so the next instance opens on the same dropdown entry.
    /// </summary>
    public static int LastFilter = 0;

    // 0 - Buy, 1 - Sell
    public static int LastBookmark = 0;

#endregion

#region ProjectObject

    [Header("Project objects")]
    public MachineType OtherMachineType;

    public MachinesMarketMiniScene MachinesMarketMiniScenePrefab;


    /// <summary>
    /// With lastTimeFilter, restores the tab from LastBookmark and filters by LastFilter. Otherwise
    /// the current dropdown value is used, but only once setup has finished.
    /// </summary>
    public void OnModeChanged(bool lastTimeFilter = false)
    {   
        if (lastTimeFilter)
        {
            if (LastBookmark == 0)
                BuyToggle.isOn = true;
            else if (LastBookmark == 1)
                SellToggle.isOn = true;
            StartCoroutine(OnFilterChangedCorutine(LastFilter));
        }
        else
        {
            if (!_showModal) StartCoroutine(OnFilterChangedCorutine(MachinesTypes.value));
        }
    }

    /// <summary>
    /// Dims the new/used toggles while the list rebuilds; ListCoroutine turns them back on when it
    /// finishes.
    /// </summary>
    public void OnStateChanged()
    {
        MachinesNew.enabled = false;
        MachinesNew.gameObject.GetComponent<CanvasGroup>().alpha = 0.15f;

        MachinesUsed.enabled = false;
        MachinesUsed.gameObject.GetComponent<CanvasGroup>().alpha = 0.15f;
        
        OnModeChanged();
    }

    /// <summary>
    /// Waits a frame so the sale takes effect, then destroys the first row whose machine Id is no
    /// longer among the owned machines. indexFound stays true only when no owned machine matches.
    /// Because of the break, one row is removed per call, and row i is taken to be child i of the
    /// list.
    /// </summary>
    private IEnumerator OnStageChangedAfterSell()
    {
        yield return new WaitForEndOfFrame();
        BottomGameObject.SetActive(false);
        InfoGameObject.SetActive(false);

        var machines = LogisticManager.Instance.Machines.ToArray();
        var listItem = MachinesList.GetComponentsInChildren<MachineListItem>().ToArray();

        for (var i = 0; i < listItem.Length; i++)
        {
            var indexFound = true;

            for (var j = 0; j < machines.Length; j++)
            {
                if (listItem[i].GetMachine().Id != machines[j].Id)
                    continue;
                indexFound = false;
            }

            if (!indexFound)
                continue;
            Destroy(MachinesList.GetChild(i).gameObject);
            break;
        }

        if (machines.Length == 0)
        {
            _machinesMarketMiniScene.ClearMachines();
            NoMachineFound.SetActive(true);

            yield break;
        }
        
        // Selects the first remaining owned machine so the detail panel still shows a machine.
        var marketMachine = new MarketMachine(machines[0], machines[0].GetPrice, machines[0].CurrentDurability);
        OnClickMachine(marketMachine);

        BottomGameObject.SetActive(true);
        InfoGameObject.SetActive(true);
    }
    
    /// <summary>
    /// Dropdown mapping: without chooser tags, index 0 is All and index k is
    /// availableMachineTypes[k-1]. With tags, index 0 is the blank "from chooser" entry, index 1 is
    /// All, and index k from 2 up is availableMachineTypes[k-2]. Example: no tags and value 3 give
    /// availableMachineTypes[2].
    /// </summary>
    private IEnumerator OnFilterChangedCorutine(int value)    
    {
        var _value = value;
        
        yield return new WaitForEndOfFrame();
        
        // On the first pass this builds the dropdown and clears _showModal, which releases the
        // wait below.
        if (_showModal) GetAvaibleMachinesFun();

        LastBookmark = BuyToggle.isOn ? 0 : 1;

        yield return new WaitUntil(() => !_showModal);

        MonoBehaviourHelpers.RemoveAllChilds(MachinesList);

        MachinesScroll.value = 1;

        bool all = _types == null ? (_value == 0) : (_value == 1);
        bool fromChooser = (_types != null && (_value == 0));
        MachineType machineType = null;

        if (!all)
        {
            if (_types != null)
            {
                if(_value > 1)
                    machineType = availableMachineTypes[_value - 2];
            }
            else
            {
                machineType = availableMachineTypes[_value - 1];
            }
        }

        var availableMachines = new List<MarketMachine>();

        if (BuyToggle.isOn)
        {
            for (var i = 0; i < MarketManager.Instance.Machines.Count; i++)
            {
                var marketMachine = MarketManager.Instance.Machines[i];

                if (!marketMachine.Machine.VisibleInMarket)
                    continue;

                // An overridden durability of exactly 1 counts as new, and anything below 1 counts
                // as used, so clearing both toggles empties the buy list.
                if (!MachinesNew.isOn)
                {
                    if (marketMachine.OverridenDurability == 1)
                        continue;
                }

                if (!MachinesUsed.isOn)
                {
                    if (marketMachine.OverridenDurability < 1)
                        continue;
                }

                // The Other entry also takes machines that have no type at all.
                if (machineType == OtherMachineType)
                {
                    if (marketMachine.Machine.Type != null && marketMachine.Machine.Type != OtherMachineType)
                        continue;
                }

                if(_orchardWork && !marketMachine.Machine.CanWorkWithOrchard)
                    continue;

                if (fromChooser)
                {
                    // With a size limit set, machines larger than it are dropped (compared by enum
                    // order). Without one, the machine tag must occur as a substring in one of the
                    // chooser tag strings.
                    if (_machineSize != BuildingSize.None)
                    {
                        if (marketMachine.Machine.Size > _machineSize)
                            continue;
                    }
                    else
                    {
                        if (!_types.Any(item2 => item2.Contains(marketMachine.Machine.MachineTag)))
                            continue;
                    }
                }
                else
                {
                    if(!all && marketMachine.Machine.Type != machineType)
                        continue;
                }

                if (!Scenerio.CanBuyMachine(marketMachine.Machine.Name))
                    continue;

                availableMachines.Add(marketMachine);
            }
        }
        else
        {
            for (var i = 0; i < LogisticManager.Instance.Machines.Count; i++)
            {
                var machine = LogisticManager.Instance.Machines[i];

                // With an exclusive machine and the blank entry at index 0 selected, only that one
                // machine is listed.
                if (ExclusiveMachine != null && MachinesTypes.value == 0)
                {
                    if (ExclusiveMachine != machine)
                        continue;
                }
                else if (machineType == OtherMachineType)
                {
                    if (machine.Type != null && machine.Type != OtherMachineType)
                        continue;
                }
                else
                {
                    if(!all && machine.Type != machineType)
                        continue;
                }

                // Sell price is the template's new price × (durability × 0.5 + 0.5) × 0.7,
                // rounded. Example: price 10000 and durability 0.6 give 10000 × 0.8 × 0.7 = 5600.
                var machineNewProce = Mathf.Round(GetNewMachinePrice(machine) * (machine.CurrentDurability * 0.5f + 0.5f) * 0.7f);
                availableMachines.Add(new MarketMachine(machine, machineNewProce, machine.CurrentDurability));
            }
        }

        // Saved into the statics so the next instance reopens on this filter and tab.
        LastFilter = MachinesTypes.value;
        LastBookmark = BuyToggle.isOn ? 0 : 1;
        
        StartCoroutine(ListCoroutine(availableMachines));
    }

    /// <summary>
    /// Locks the controls, sorts by display name and adds one row per frame. It auto-selects the
    /// first row, which also reveals the info and bottom panels. With no machines it shows the
    /// empty notice and moves the preview camera.
    /// </summary>
    private IEnumerator ListCoroutine(List<MarketMachine> availableMachines)
    {
        EnableElementsUI(false);

        BottomGameObject.SetActive(false);
        InfoGameObject.SetActive(false);
        
        _machinesMarketMiniScene.ClearMachines();
        yield return new WaitForEndOfFrame();
        
        availableMachines.Sort((a, b) =>
        {
            return a.Machine.DisplayName.CompareTo(b.Machine.DisplayName);
        });

        yield return new WaitForEndOfFrame();
        if (availableMachines.Count > 0)
        {
            NoMachineFound.SetActive(false);
        }
        else
        {
            PanelMachine.gameObject.SetActive(true);
            _machinesMarketMiniScene.SetCameraNewPosition(6);
            NoMachineFound.SetActive(true);
        }
        
        for (var i = 0; i < availableMachines.Count; i++)
        {
            yield return new WaitForEndOfFrame();
            
            MachineListItem.Instantiate(MachinesList, availableMachines[i], OnClickMachine);
            
            if (i != 0) continue;
            
            OnClickMachine(availableMachines[i]);
            BottomGameObject.SetActive(true);
            InfoGameObject.SetActive(true);
        }
        
        EnableElementsUI(true);
        
        yield return new WaitForEndOfFrame();  
        MachinesNew.enabled = true;
        MachinesNew.gameObject.GetComponent<CanvasGroup>().alpha = 1f;

        MachinesUsed.enabled = true;
        MachinesUsed.gameObject.GetComponent<CanvasGroup>().alpha = 1f;
    }

    /// <summary>
    /// Switches interactivity on the dropdown and the buy/sell tabs, enables or disables the
    /// new/used toggles, and sets the alpha that shows each state.
    /// </summary>
    public void EnableElementsUI(bool enable)
    {
        if (!enable)
        {
            MachinesTypes.interactable = false;
            MachinesTypes.gameObject.GetComponent<CanvasGroup>().alpha = 0.2f;

            BuyToggle.interactable = false;
            SellToggle.interactable = false;

            BuyToggle.gameObject.GetComponent<CanvasGroup>().alpha = 0.15f;
            SellToggle.gameObject.GetComponent<CanvasGroup>().alpha = 0.15f;

            MachinesNew.enabled = false;
            MachinesUsed.enabled = false;

            MachinesNew.gameObject.GetComponent<CanvasGroup>().alpha = 0.15f;
            MachinesUsed.gameObject.GetComponent<CanvasGroup>().alpha = 0.15f;

        }
        else
        {
            MachinesTypes.interactable = true;
            MachinesTypes.gameObject.GetComponent<CanvasGroup>().alpha = 1f;

            BuyToggle.interactable = true;
            SellToggle.interactable = true;
            
            BuyToggle.gameObject.GetComponent<CanvasGroup>().alpha = 1f;
            SellToggle.gameObject.GetComponent<CanvasGroup>().alpha = 1f;

            MachinesNew.enabled = true;
            MachinesUsed.enabled = true;
            MachinesNew.gameObject.GetComponent<CanvasGroup>().alpha = 1f;
            MachinesUsed.gameObject.GetComponent<CanvasGroup>().alpha = 1f;
        }
    }

    /// <summary>
    /// An exclusive machine or a bookmark of -1 forces the Sell tab. A saved dataModel, left by
    /// MachineClick before it closed for the garage chooser, is applied once and then cleared.
    /// </summary>
    public void Show()
    {
        _onMachineClick = MachineClick;
        _showModal = true;
		PanelMachine.gameObject.SetActive(false);
        BuyButton.gameObject.SetActive(false);
        SellButton.gameObject.SetActive(false);

        EnableElementsUI(false);

        if (LastBookmark == -1 || ExclusiveMachine != null)
        {
            LastBookmark = 1;
            SellToggle.isOn = true;
        }
        else
        {
            if (LastBookmark == 0)
                BuyToggle.isOn = true;
            else if (LastBookmark == 1)
                SellToggle.isOn = true;
        }
        
        base.Show(null, true, true);

        if (dataModel != null)
        {
            MachinesNew.isOn = dataModel.New;
            MachinesUsed.isOn = dataModel.Used;
            MachinesTypes.value = dataModel.Filter;
        }
        dataModel = null;
        OnModeChanged(true);
    }

    /// <summary>
    /// Must run before any OnClickMachine call, because it also creates the preview scene that
    /// OnClickMachine spawns into. The blank first option is added only when chooser tags are set,
    /// which keeps the index offsets used in OnFilterChangedCorutine.
    /// </summary>
    public void GetAvaibleMachinesFun()
    {
        availableMachineTypes = GameManager.Machines
            .Where(item => item.Type != null)
            .Select(item => item.Type)
            .Distinct()
            .ToList()
            .OrderBy(item => item.LocalizedName)
            .ToList();

        if (_types != null)
        {
            MachinesTypes.AddOptions(new List<string> {String.Empty});
        }

        MachinesTypes.AddOptions(new List<string> { LocalizationManager.GetTermTranslation("MachinesMarket.DropDown.All") });
        MachinesTypes.AddOptions(availableMachineTypes.Select(item => item.LocalizedName).ToList());

        MachinesTypes.value = LastFilter;
        
        _machinesMarketMiniScene = Instantiate(MachinesMarketMiniScenePrefab);

        _showModal = false;
    }
    
    /// <summary>
    /// Machines that are not parked come from the market. Their entry is replaced by the
    /// GameManager template of the same Name, keeping the listed price and durability, and that
    /// template is what gets spawned in the preview.
    /// </summary>
    private void OnClickMachine(MarketMachine marketMachine)
    {
        _selectedMarketMachine = marketMachine;
	    if (!_selectedMarketMachine.Machine.IsParked)
	    {
		    var machine = GameManager.Machines.Where(m => m.Name == marketMachine.Machine.Name).FirstOrDefault();
		    //get machine of market machine
		    MarketMachine newMarket = new MarketMachine(machine, _selectedMarketMachine.Price,
			    _selectedMarketMachine.OverridenDurability);
		    _selectedMarketMachine = newMarket;
	    }
	    
	    _machinesMarketMiniScene.SpawnMachine(_selectedMarketMachine);
        
        string machineStateString;

        // Durability labels: exactly 1 is new, above 0.7 is good, above 0.4 is bad, and the rest
        // is the lowest grade. Example: 0.5 gets MachineUsedBad.
        if (marketMachine.OverridenDurability == 1f)
        {
            machineStateString = LocalizationManager.GetTermTranslation("MachineNew");
        }
        else if (marketMachine.OverridenDurability > 0.7f)
        {
            machineStateString = LocalizationManager.GetTermTranslation("MachineUsedGood");
        }
        else if (marketMachine.OverridenDurability > 0.4f)
        {
            machineStateString = LocalizationManager.GetTermTranslation("MachineUsedBad");
        }
        else
        {
            machineStateString = LocalizationManager.GetTermTranslation("MachineCrap");
        }


        TextName.text = marketMachine.Machine.DisplayName;
        MachineDescription.text = marketMachine.Machine.LocalizedDescription;
        TextDurability.text = machineStateString;
        TextPrice.text = marketMachine.GetPrice.ToString("#,#", GameManager.NumberFormatter);

        TextSize.text = marketMachine.Machine.Size == 0 ? "S" : marketMachine.Machine.Size.ToString();
        TextMachineWorkingSize.text = "-";
        // Vehicles keep "-". Other machines show their working width to two decimals, or the x
        // size of their own or a child BoxCollider when the width is zero.
        if (!(marketMachine.Machine is Vehicle))
        {
            if (marketMachine.Machine.WorkingWidth > float.Epsilon)
            {
                TextMachineWorkingSize.text = Math.Round(marketMachine.Machine.WorkingWidth, 2).ToString(string.Empty) + "m";
            }
            else
            {
                BoxCollider box = marketMachine.Machine.GetComponent<BoxCollider>();
                if (box == null)
                {
                    box = marketMachine.Machine.GetComponentInChildren<BoxCollider>(true);
                }
                if (box != null)
                {
                    TextMachineWorkingSize.text = Math.Round(box.size.x, 2).ToString(string.Empty) + "m";
                }
            }
        }

        PanelMachine.gameObject.SetActive(true);

        // Affordability uses the possibly replaced selection's price. On the Buy tab the button
        // appears only when the player has enough cash; the Sell tab always shows its button.
        var isEnoughtMoney = _selectedMarketMachine.GetPrice <= GameManager.Wallet.Cash;
        TextMessage.text = string.Empty;

        if (!isEnoughtMoney && !SellToggle.isOn)
            TextMessage.text = LocalizationManager.GetTermTranslation("MachinesMarket.NotEnoughMoney");

        BuyButton.gameObject.SetActive(BuyToggle.isOn && isEnoughtMoney);
        SellButton.gameObject.SetActive(SellToggle.isOn);

        MonoBehaviourHelpers.RemoveAllChilds(PurposeList);
        foreach (var resource in marketMachine.Machine.GetPurposes(true))
        {
            SpriteListItem.Instantiate(PurposeList, resource.Sprite, null, null);
        }

        MonoBehaviourHelpers.RemoveAllChilds(CompatibleMachines);
        foreach (var machine in marketMachine.Machine.GetCompatibleMachines())
        {
            if (!Scenerio.CanBuyMachine(machine.Name)) continue;

            SpriteListItem.Instantiate(CompatibleMachines, machine.Image, machine, ClickMachineCompatible);
        }
    }

    /// <summary>
    /// Finds the first market entry for this machine, creates a temporary row and clicks it to
    /// select the machine, then destroys the last child, which is that temporary row.
    /// </summary>
    public void ClickMachineCompatible(Machine machine)
    {
        for (var i = 0; i < MarketManager.Instance.Machines.Count; i++)
        {
            if (MarketManager.Instance.Machines[i].Machine != machine)
                continue;
            
            var machineListItem = MachineListItem.Instantiate(MachinesList, MarketManager.Instance.Machines[i], OnClickMachine);
            machineListItem.Click();

            Destroy(MachinesList.GetChild(MachinesList.childCount - 1).gameObject);
            break;
        }
    }

    /// <summary>
    /// After the callback runs, the price is checked against the wallet again so the button and
    /// message match the remaining cash.
    /// </summary>
    public void ClickBuyMachine()
    {
        if (_onMachineClick != null)
        {
            _onMachineClick(_selectedMarketMachine, false);
        }

        var isEnoughtMoney = _selectedMarketMachine.GetPrice <= GameManager.Wallet.Cash;
        TextMessage.text = string.Empty;

        if (!isEnoughtMoney && !SellToggle.isOn)
            TextMessage.text = LocalizationManager.GetTermTranslation("MachinesMarket.NotEnoughMoney");

        BuyButton.gameObject.SetActive(BuyToggle.isOn && isEnoughtMoney);
    }

    public void ClickSellMachine()
    {
        // A sale is refused while the machine is away from its parking spot, busy with a call,
        // under a pending repair call, or broken.
        if (!_selectedMarketMachine.Machine.IsParked || _selectedMarketMachine.Machine.IsBusyExecutingCall)
        {
            TextMessage.text = LocalizationManager.GetTermTranslation("MachinesMarket.CantSellDuringWork");
            return;
        }

        var isMachineRepairing = LogisticManager.Instance.Calls.Where(item => item is RepairMachineCall).Cast<RepairMachineCall>().Where(item => item.GetMachine() == _selectedMarketMachine.Machine).Any();
        if (isMachineRepairing || _selectedMarketMachine.Machine.IsBroken)
        {
            var translationKey = isMachineRepairing ? "MachinesMarket.CantSellDuringRepair" : "MachinesMarket.CantSellBrokenMachine";
            TextMessage.text = LocalizationManager.GetTermTranslation(translationKey);
            return;
        }

        // Recomputed with the same formula as the sell list, using the current durability.
        _selectedMarketMachine.Price = Mathf.Round(GetNewMachinePrice(_selectedMarketMachine.Machine) * (_selectedMarketMachine.Machine.CurrentDurability * 0.5f + 0.5f) * 0.7f);

        if(_onMachineClick != null)
        {
            _onMachineClick(_selectedMarketMachine, true);
        }

        StartCoroutine(OnStageChangedAfterSell());
    }

    /// <summary>
    /// Looks up the template with the same Name in GameManager.Machines; returns 0 for a null
    /// machine or when no template exists.
    /// </summary>
    private float GetNewMachinePrice(Machine machine)
    {
        if (machine == null) return 0;
        var templateMachine = GameManager.Machines.FirstOrDefault(item => item != null && item.Name == machine.Name);
        if (templateMachine == null) return 0;

        return templateMachine.GetPrice;
    }

    /// <summary>
    /// Selling happens immediately. Buying first needs at least one garage; when there is none, it
    /// posts a message offering the cheapest garage building whose MaxGarageSize fits the machine.
    /// </summary>
    private void MachineClick(MarketMachine marketMachine, bool sell)
    {
        if (marketMachine == null)
            return;

        if (sell)
        {
            marketMachine.Sell();
            UnitySingleton<AudioManager>.Instance.Play("ButtonSell", 1);
            return;
        }

        var garages = LogisticManager.Instance.GetAllBuildings<GarageBuilding>();
        if (garages == null || garages.Count == 0)
        {
            var toBuild = GameManager.Buildings
                .Where(item => item as GarageBuilding != null
                    && ((GarageBuilding)item).MaxGarageSize >= marketMachine.Machine.Size)
                .OrderBy(item => item.GetPrice)
                .FirstOrDefault();

            MessagesManager.Instance.AddMessageWithBuildOption(LocalizationManager.GetTermTranslation("MESSAGE.MachinesMarket.NoGarages"), toBuild);
            return;
        }

        IsPinned = true;
        // Filter state is saved in a static field because this instance closes now and a new one
        // is created after the garage is chosen.
        dataModel = new Model
        {
            Filter = MachinesTypes.value,
            New = MachinesNew.isOn,
            Used = MachinesUsed.isOn,
        };
        Close(); 
        GarageChooserModal.Choose(g => GarageChoosen(g, marketMachine), true, marketMachine.Machine);
    }

    /// <summary>
    /// Pays, then registers a delivery delayed by deliveryTimeOffset, which grows by 20 seconds per
    /// purchase so several purchases arrive staggered. The market reopens on the next frame with
    /// the same chooser tags and orchard flag.
    /// </summary>
    private void GarageChoosen(GarageBuilding foundGarage, MarketMachine marketMachine)
    {
        if (foundGarage == null)
        {
            MessagesManager.Instance.AddMessage(true, LocalizationManager.GetTermTranslation("MESSAGE.MachinesMarket.NoEmptyGarage"));
            return;
        }

        GameManager.Wallet.Pay("WALLET.Pay.BuingMachine", marketMachine.GetPrice, 1.0f, "MACHINE." + marketMachine.Machine.Name);
        LogisticManager.Instance.Register(DeliveringMachineCall.Create(foundGarage.SpawnMachine(marketMachine.Machine), marketMachine, deliveryTimeOffset));
        
        deliveryTimeOffset += 20f;
        UnitySingleton<AudioManager>.Instance.Play("ButtonBuy", 1);
        ContractsManager.Instance.OnBuyAMachine(marketMachine);
        
        UnityDispatcher.Instance.StartCoroutine(GarageChoosenCo());
    }

    public IEnumerator GarageChoosenCo()
    {
        yield return null;
        Create(_types, _orchardWork);
    }

#endregion

    /// <summary>
    /// Static and used once: the next Show applies it and then clears it.
    /// </summary>
    private static Model dataModel;

    /// <summary>
    /// Static and set by Create. When it is non-null, the dropdown gets the blank entry and the
    /// blank choice filters by these tags.
    /// </summary>
    private static string[] _types = null;

    public Machine ExclusiveMachine;

    class Model
    {
        public bool Used;
        public bool New;
        public int Filter;
    }

    #region Singleton

    private static MachinesMarketModal _prefab;

    /// <summary>
    /// An exclusive machine gets a placeholder tag, so the blank index 0 exists and the sell filter
    /// can use it. Any tag set resets the tab and filter statics to 0, although Show then forces
    /// the Sell tab for an exclusive machine.
    /// </summary>
    public static MachinesMarketModal Create(string[] types = null, bool orchardWork = false, BuildingSize machineSize = BuildingSize.None, Machine ExclusiveMachine = null)
    {
        if (_prefab == null)
        {
            _prefab = Resources.Load<MachinesMarketModal>("HUD/MachniesMarketModal");
        }

        if (ExclusiveMachine != null)
        {
            types = new string[] { "nerverReachedTag" };
        }

        if (types != null)
        {
            LastBookmark = 0;
            LastFilter = 0;
        }

        var newModal = Instantiate(_prefab);
        _types = types;
        newModal._machineSize = machineSize;
        newModal._orchardWork = orchardWork;
        newModal.ExclusiveMachine = ExclusiveMachine;
        newModal.Show();
        return newModal;
    }

    /// <summary>
    /// The preview scene is a separate instance, so it is destroyed together with the modal.
    /// </summary>
    private void OnDestroy()
    {
        if (_machinesMarketMiniScene != null)
        {
            Destroy(_machinesMarketMiniScene.gameObject);
        }
    }

    #endregion

    /// <summary>
    /// Delivery delay in seconds. Each purchase adds to it and Update counts it down to 0.
    /// </summary>
    float deliveryTimeOffset = 0;

    #region Unity

    private void Update()
    {
        deliveryTimeOffset -= Time.deltaTime;
        if (deliveryTimeOffset < 0)
            deliveryTimeOffset = 0;
    }

    #endregion
}
