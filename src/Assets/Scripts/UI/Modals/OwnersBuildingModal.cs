/*
 * Drives the owner's building window, a tabbed Unity modal covering hiring and owned staff,
 * warehouse stock, cash history with a graph, scenario or campaign goals and contracts, trainings,
 * upgrading or renovating, loans, traders and per-resource reports. Show runs StartedCoroutine,
 * which fills the localized dropdowns, opens the base modal and, after a frame, selects a tab
 * through SetView; each tab is then redrawn by its own Refresh method, and Refresh(int) dispatches
 * by index. The staff tab keeps a pool of random candidates in _randomNewStaff and guards it with
 * staffListLoading. The economy and report graphs share lazily created GraphsHelper2 objects,
 * which OnDestroy removes. The static Instance is set on Show and cleared on destroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.AI;
using Assets.Scripts.Buildings;
using Assets.Scripts.Contracts;
using Assets.Scripts.Loans;
using Assets.Scripts.Models;
using I2.Loc;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Builds on BuildingModal, which supplies base.Show, Close, IsPinned, Building and base.OnDestroy
/// as they are used below.
/// </summary>
public class OwnersBuildingModal : BuildingModal
{
    [Header("Staff Tab")]
    public Transform StaffList;

    /// <summary>
    /// Report rows created by the last RefreshReports, keyed by their GetName(). RefreshReports
    /// merges repeated names into these rows, and ReportGraphDraw walks them to switch off other
    /// rows' graphs.
    /// </summary>
    private List<ReportListItem> reportListItems = new List<ReportListItem>();

    public Transform NewStaffList;

    public Text PernamentStaffCount;

    public Text SeasonsStaffCount;

    public Toggle OwnedStaffPernament;

    public Toggle OwnedStaffSeasons;

    public Toggle OwnedStaffResting;

    public Toggle NewEmployeesPernament;

    public Toggle NewEmployeesSeasons;

    public GameObject NoStaffText;

    [Header("Overview Tab")]
    public Transform WarehouseList;
    /// <summary>
    /// Option order is fixed by StartedCoroutine and relied on by RefreshWarehouseCoroutine: 0 all,
    /// 1 seeds, 2 foliage, 3 animal, 4 chemical resources.
    /// </summary>
    public Dropdown OverviewOptions;

    public Toggle OverviewShortExpirationDate;

    [Header("Economy Tab")]
    public Text Saldo;

    public Transform TransactionsHistory;

    private Scenerio Scenerio;

    public GameObject GraphsHelperPrefab;

    public Toggle Incomes;

    public Toggle Outcomes;

    /// <summary>
    /// Option order is fixed by StartedCoroutine: 0 all time, 1 last year, 2 last month.
    /// RefreshEconomyVoid filters on these indices.
    /// </summary>
    public Dropdown Period;

    public Text MinValueText;

    public Text MidValueText;

    public Text MaxValueText;

    private GraphsHelper2 _graphsHelper;

    private GraphsHelper2 _reportHelper;

    public Button BuyNewLand;

    public GameObject HistoryPrevButton;

    public GameObject HistoryNextButton;

    public GameObject HistoryItemButtons;

    [Header("Scenerio Tab")]
    public GameObject ScenerioTab;

    public GameObject ScenerioConditions;

    public Transform ChapterSteps;

    public Text ScenerioName;

    public Text GameTime;

    public Text ScenerioText;

    public Text ScenerioDescription;

    public Image ScenerioImage;

    public Image ScenerioProgress;

    public GameObject Contracts;

    /// <summary>
    /// Values 0 all, 1 current and 2 ended pick what RefreshContractsCoroutine lists. The extra
    /// blank option 3 appears only when a contract was passed in, and it shows just that contract.
    /// </summary>
    public Dropdown ContractsOptions;

    public GameObject ScenerioBody;

    public GameObject ScenerioIconFree;

    public GameObject ScenerioFreeMode;

    public Text FarmNamePlayer;

    public Text TerrainSeedPlayer;

    public Text DifficultyPlayer;

    public Text CashPlayer;

    [Header("Trainings Tab")]
    public GameObject Trainings;

    [Header("Upgrade Tab")]
    public GameObject UpgradeTab;

    public Image ImageUpgradeFrom;

    public Image ImageUpgradeTo;

    public Text NameUpgradeFrom;

    public Text NameUpgrageTo;

    public Text BuildingDescription;

    public Text DestroyedElement;

    public Button OkButton;

    public Text TextMessage;

    [Header("Loans Tab")]
    public Toggle LoanPending;

    public Toggle LoanPayed;

    public Transform LoansHistory;

    /// <summary>
    /// Hidden template for training rows, captured on the first RefreshTrainingsCoroutine run.
    /// </summary>
    private TrainingListItem _trainPrefab;

    /// <summary>
    /// Second template handed to each training row's SetData, captured right after _trainPrefab.
    /// </summary>
    private TrainingListItem _trainPrefabChild;

    /// <summary>
    /// Hidden row template for the transaction table. It is taken from TransactionsHistory once and
    /// then reused after every clear.
    /// </summary>
    private TableItem economyHistoryTemplate;

    /// <summary>
    /// Hidden row template for the loan table, taken once from LoansHistory.
    /// </summary>
    private TableItem loanHistoryTemplate;

    private OwnersBuilding _ownersBuilding;

    /// <summary>
    /// True while RefreshWorkersCoroutine is building rows over several frames. RefreshWorkers will
    /// not start a second build while it is set, and the pool edits in AddStaffToList and
    /// DeleteStaffFromList wait for it to clear.
    /// </summary>
    private bool staffListLoading;

    [Header("New loans Tab")]
    public Transform LoansListContainer;

    public Text NewLoanNeedTrainingText;

    public GameObject NewLoanContainer;

    public GameObject NewLoanNeedTraining;

    private LoansToTakeOutListItem _newLoanPrefab;

    [Header("Traders Tab")]
    public Transform TradersContainer;

    public Text AutoTradeInfo;

    [Header("Raport")]
    public GameObject ReportFoliage;
    public GameObject ReportAniamls;
    public GameObject ReportProduction;
    public GameObject ReportOther;
    public GameObject ReportSingle;
    public GameObject ReportItem;
    public GameObject ReportGraph;
    public Text ReportGraphMin;
    public Text ReportGraphMid;
    public Text ReportGraphMax;

    public Toggle ReportOutcomeToggle;
    public Toggle ReportIncomeToggle;
    public Toggle ReportProductionToggle;
    public Dropdown ReportDropdown;

    /// <summary>
    /// Contract given to Show or ShowView. When it is non-null, the contracts dropdown gains option
    /// 3, which lists only this contract.
    /// </summary>
    private Contract contractCurrent;

    /// <summary>
    /// Pool of candidate hires shown in the new staff list. It is null until the first
    /// RefreshWorkers, which fills it with 40 entries, and each hire replaces the hired entry with
    /// a fresh one of the same kind.
    /// </summary>
    private List<StaffHeader> _randomNewStaff;

    /// <summary>
    /// Indices into the ExtendedToggle array that SetView reads, so they follow the hierarchy order
    /// of the tab toggles, including inactive ones.
    /// </summary>
    public static int StaffChooseView = 9;

    public static int StaffHireView = 10;

    public static int ContractsView = 11;

    public static int CampaignView = 12;

    public static int MarketView = 8;



    /// <summary>
    /// Holds the IsPinned value from before Hire pinned the modal for the house chooser. The next
    /// Hire call copies it back into IsPinned.
    /// </summary>
    private bool isPinnedHireTemp;

    /// <summary>
    /// Zero-based page of the transaction table. RefreshEconomyVoid resets it to 0 when the page
    /// would start past the end of the filtered history.
    /// </summary>
    private int currentHistoryPage;

    /// <summary>
    /// Rows per transaction page. It also sets how much the page buttons step through the history.
    /// </summary>
    private int historyPageMaxSize = 100;

    private CanvasGroup _canvasGroup;

    /// <summary>
    /// Set by Show and cleared in OnDestroy. GetGraphResource does not use it; that method searches
    /// the opened modals instead.
    /// </summary>
    public static OwnersBuildingModal Instance;

    /// <summary>
    /// The contract has to be stored before StartedCoroutine runs, because that coroutine reads
    /// contractCurrent to decide whether the contracts dropdown gets its fourth option.
    /// </summary>
    public void Show(OwnersBuilding b, int? view = null, Contract contract = null)
    {
        this.contractCurrent = contract;
        StartCoroutine(StartedCoroutine(b, view));
        UpgradeTab.SetActive(b.IsUpgradeable);
        Instance = this;
    }

     /// <summary>
     /// With only a view, this switches tabs in the window that is already set up. With both a view
     /// and a contract, it also rebuilds the dropdowns against the first OwnersBuilding that
     /// LogisticManager reports, and redraws the contracts list. In that case the tab is selected
     /// twice, once here and once inside StartedCoroutine.
     /// </summary>
     public void ShowView(int? view = null, Contract contract = null)
     {
        this.contractCurrent = contract;

         if (view != null) 
         {
             StartCoroutine(SetView((int)view));
         }

        // Returns quietly when no OwnersBuilding exists, leaving only the tab switch.
        if (view != null && contract != null)
         {
             OwnersBuilding ownersBuilding = LogisticManager.Instance.GetAllBuildings<OwnersBuilding>()
                 .FirstOrDefault();
             
             if (ownersBuilding == null) return;
             StartCoroutine(StartedCoroutine(ownersBuilding, view));
             RefreshContracts();
         }
     }

     /// <summary>
     /// Waits two frames so the tab toggles exist and are laid out. Then it turns on the toggle at
     /// the given index among all ExtendedToggle children, inactive ones included. An index past
     /// the end of that array throws.
     /// </summary>
     private IEnumerator SetView(int view)
     {
         yield return new WaitForEndOfFrame();
         yield return new WaitForEndOfFrame();
        ExtendedToggle[] toggles = GetComponentsInChildren<ExtendedToggle>(true);
         ExtendedToggle toggle = toggles[view];
         toggle.gameObject.GetComponent<Toggle>().isOn = true;
     }

    /// <summary>
    /// Order matters here. The dropdown options are filled before base.Show and before any tab
    /// refresh, so refreshes see the right indices. The dropdowns' default values are set before
    /// the listeners below are attached, so those listeners do not fire for them.
    /// </summary>
    private IEnumerator StartedCoroutine(OwnersBuilding b, int? view = null)
    {
        // Adds a FixBlinkUI component to each dropdown's popup template, or keeps the one already
        // there.
        FixBlinkUI(OverviewOptions.template.gameObject);
        FixBlinkUI(ContractsOptions.template.gameObject);
        FixBlinkUI(Period.template.gameObject);
        FixBlinkUI(ReportDropdown.template.gameObject);
        string[] WarehouseFilters = new string[]
        {
            LocalizationManager.GetTermTranslation("Market.DropDown.All"),
            LocalizationManager.GetTermTranslation("Market.DropDown.Seeds"),
            LocalizationManager.GetTermTranslation("Market.DropDown.FoliageResources"),
            LocalizationManager.GetTermTranslation("Market.DropDown.AnimalsResources"),
            LocalizationManager.GetTermTranslation("Market.DropDown.ChemicalResources")
        };

        OverviewOptions.ClearOptions();
        OverviewOptions.AddOptions(WarehouseFilters.ToList());

        string[] ContractsFilters = new string[]
        {
            LocalizationManager.GetTermTranslation("Contract.All"),
            LocalizationManager.GetTermTranslation("Contract.Current"),
            LocalizationManager.GetTermTranslation("Contract.Ended")
        };

        // When a contract was passed in, a blank fourth option is added and selected below (value
        // 3). RefreshContractsCoroutine reads that value as "show only contractCurrent".
        if (contractCurrent != null)
        {
            ContractsFilters = new string[]
            {
            LocalizationManager.GetTermTranslation("Contract.All"),
            LocalizationManager.GetTermTranslation("Contract.Current"),
            LocalizationManager.GetTermTranslation("Contract.Ended"),
            string.Empty,
            };
        }

        ContractsOptions.ClearOptions();
        ContractsOptions.AddOptions(ContractsFilters.ToList());
        if (ContractsOptions.options.Count() == 4)
        {
            ContractsOptions.value = 3;
        }

        string[] periodFilters = new string[]
        {
            LocalizationManager.GetTermTranslation("Economy.Period.All"),
            LocalizationManager.GetTermTranslation("Economy.Period.Year"),
            LocalizationManager.GetTermTranslation("Economy.Period.Month")
        };

        Period.ClearOptions();
        Period.AddOptions(periodFilters.ToList());
        // The economy tab opens filtered to the last year.
        Period.value = 1;

        string[] periodReportFilters = new string[]
        {
            LocalizationManager.GetTermTranslation("Economy.Period.All"),
            LocalizationManager.GetTermTranslation("Economy.Period.Year"),
            LocalizationManager.GetTermTranslation("Economy.Period.Month")
        };

        ReportDropdown.ClearOptions();
        ReportDropdown.AddOptions(periodReportFilters.ToList());
        ReportDropdown.value = 1;

        Scenerio = Scenerio.Instance;
        _ownersBuilding = b;

        // Skips base.Show when the modal is already open, as happens when ShowView re-enters for a
        // contract.
        if (!_ownersBuilding.ModalActive)
        {
            base.Show(b);
        }

        // Land can be bought only from an owner's building larger than size S.
        BuyNewLand.interactable = _ownersBuilding.BuildingSize > BuildingSize.S;

        // In a campaign the scenario tab is labelled as a campaign, and otherwise with the plain
        // scenario term. A missing Scenerio counts as not a campaign.
        string scenerioString = Scenerio != null && Scenerio.IsCampaign ? "MAINMENU.NewCampaign" : "OwnerBuildingScenerioTab";
        this.ScenerioTab.GetComponentInChildren<Text>().text = LocalizationManager.GetTermTranslation(scenerioString);
        // Waits one frame after showing before a tab is chosen. With no view given, the tab at
        // index 0 is selected.
        yield return new WaitForEndOfFrame();

        if (view != null)
        {
            StartCoroutine(SetView((int)view));
        }
        else
        {
             StartCoroutine(SetView(0));
        }

        

        // Changing either income or outcome filter, or the period, rebuilds the transaction table
        // and its graph.
        Incomes.onValueChanged.AddListener(v => { RefreshEconomy(); });

        Outcomes.onValueChanged.AddListener(v => { RefreshEconomy(); });

        Period.onValueChanged.AddListener(v => { RefreshEconomy(); });

        // The loan filters rebuild the loan history table.
        LoanPending.onValueChanged.AddListener(v => { RefreshLoansHistoryVoid(); });

        LoanPayed.onValueChanged.AddListener(v => { RefreshLoansHistoryVoid(); });

        // Assigned only after the frame wait above, so CanvasModal needs this coroutine to have
        // reached this point.
        _canvasGroup = GetComponent<CanvasGroup>();

    }

    /// <summary>
    /// Adds the component only when the object does not already carry one, so repeated opens do not
    /// stack duplicates.
    /// </summary>
    private void FixBlinkUI(GameObject gameObjectToFix)
    {
        FixBlinkUI fixBlinkUI = gameObjectToFix.GetComponent<FixBlinkUI>();

        if (fixBlinkUI != null) return;

        gameObjectToFix.AddComponent<FixBlinkUI>();
    }

    public void Refresh(int view)
    {
        StartCoroutine(RefreshCourtine(view));
    }

    /// <summary>
    /// Maps a tab index from 0 to 10 onto its refresh method, then waits one frame. Any other index
    /// refreshes nothing.
    /// </summary>
    private IEnumerator RefreshCourtine(int view)
    {
        switch (view)
        {
            case 0: { RefreshEconomy(); }
                break;

            case 1: { RefreshWarehouse(); }
                break;

            case 2: { RefreshWorkers(true); }
                break;

            case 3: { RefreshGoals(); }
                break;

            case 4: { RefreshTrainings(); }
                break;

            case 5: { RefreshUpgrade(); }
                break;

            case 6: { RefreshLoans(); }
                break;

            case 7: { RefreshLoansHistoryVoid(); }
                break;

            case 8: { RefreshHiredWorkers(true); }
                break;

            case 9: { RefreshTradersVoid(); }
                break;

            case 10: { RefreshReports(); }
                break;
        }

        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Creates the candidate pool on first use. The rebuild is skipped while a previous build is
    /// still running, so two coroutines never fill NewStaffList at the same time.
    /// </summary>
    public void RefreshWorkers(bool start = false)
    {
        if (_randomNewStaff == null) RandomNewStaff();

        if (staffListLoading == false)
        {
            StartCoroutine(RefreshWorkersCoroutine(start));
        }
    }

    /// <summary>
    /// Starts the owned-staff rebuild even while another build is running.
    /// </summary>
    public void RefreshHiredWorkers(bool start = false)
    {
        StartCoroutine(RefreshWorkersCoroutine(start, true));
    }

    /// <summary>
    /// Both lists and the headcount labels are rebuilt here. Rows are added one per frame, so a
    /// long list fills in over several frames while staffListLoading stays set. The hired path
    /// lists owned staff; the other path lists candidates from the pool.
    /// </summary>
    private IEnumerator RefreshWorkersCoroutine(bool start, bool refreshHiredStaff = false)
    {
        staffListLoading = true;
        MonoBehaviourHelpers.RemoveAllChilds(StaffList, false);
        MonoBehaviourHelpers.RemoveAllChilds(NewStaffList, false);

        List<StaffBuilding> buildings = LogisticManager.Instance.GetAllBuildings<StaffBuilding>();
        var pernamentBuildings = buildings.Where(item => item.IsForSeasons == false);
        var seasonsBuildings = buildings.Where(item => item.IsForSeasons);

        // Staff are split by the kind of house they live in: seasonal houses for seasonal staff
        // and the rest for permanent staff.
        var pernamentStaff = pernamentBuildings.SelectMany(item => item.Staff);
        var seasonsStaff = seasonsBuildings.SelectMany(item => item.Staff);

        // Headcount and capacity are sums over the matching houses, and 0 when there are none. For
        // example, permanent houses with 3 and 2 staff and capacities of 4 and 4 give 5 and 8 as
        // format arguments 0 and 1.
        int pernamentSum = pernamentStaff.Any() ? pernamentStaff.Count() : 0;
        int seasonsSum = seasonsStaff.Any() ? seasonsStaff.Count() : 0;
        int pernamentCapacity = pernamentBuildings.Any() ? pernamentBuildings.Sum(item => item.MaxAssignedStaffCount) : 0;
        int seasonsCapacity = seasonsBuildings.Any() ? seasonsBuildings.Sum(item => item.MaxAssignedStaffCount) : 0;

        PernamentStaffCount.text = string.Format(LocalizationManager.GetTermTranslation("PernamentStaffCount"), pernamentSum, pernamentCapacity);
        SeasonsStaffCount.text = string.Format(LocalizationManager.GetTermTranslation("SeasonsStaffCount"), seasonsSum, seasonsCapacity);

        // Only on a fresh build: each new-employee filter is switched on when some house of that
        // kind has a free bed, and off otherwise.
        if (start == true)
        {
            List<StaffBuilding> _allBuilds = LogisticManager.Instance.GetAllBuildings<StaffBuilding>();
            bool hasBedsPernament = _allBuilds.Any(staffBuilding => staffBuilding.HasAvailableBeds && staffBuilding.IsForSeasons == false);
            if (hasBedsPernament == true)
            {
                NewEmployeesPernament.isOn = true;
            }
            else
            {
                NewEmployeesPernament.isOn = false;
            }
            bool hasBedsSeasons = _allBuilds.Any(staffBuilding => staffBuilding.HasAvailableBeds && staffBuilding.IsForSeasons == true);
            if (hasBedsSeasons == true)
            {
                NewEmployeesSeasons.isOn = true;
            }
            else
            {
                NewEmployeesSeasons.isOn = false;
            }
        }

        NoStaffText.SetActive(false);
        yield return new WaitForEndOfFrame();

        // The owned-staff filters are greyed out while rows are added. Seasonal staff are listed
        // before permanent staff, and busy staff are skipped when the resting filter is on.
        if (refreshHiredStaff)
        {
            EnableToggleHireStaff(false);
            if(OwnedStaffSeasons.isOn)
                foreach (Staff s in seasonsStaff)
                {
                    if (OwnedStaffResting.isOn && s.IsBusy == true)
                    {
                        continue;
                    }

                    StaffListItem.Instantiate(StaffList.transform, s, null, null, true, true, true);
                    yield return new WaitForEndOfFrame();
                }
            if (OwnedStaffPernament.isOn)
                foreach (Staff s in pernamentStaff)
                {
                    if (OwnedStaffResting.isOn && s.IsBusy == true)
                    {
                        continue;
                    }
                    
                    StaffListItem.Instantiate(StaffList.transform, s, null, null, true, true, true);
                    yield return new WaitForEndOfFrame();
                }

            staffListLoading = false;
            EnableToggleHireStaff(true);
        }

        if (refreshHiredStaff == false)
        {
            EnableToggleNewStaff(false);
            // Candidates whose kind is filtered out are skipped. Rows are created with their hire
            // button off; the WaiteUntilBlockButton pass started by RefreshStaffCounts later
            // enables each button that has a free bed of the right kind.
            if (_randomNewStaff != null)
            {
                
                MonoBehaviourHelpers.RemoveAllChilds(NewStaffList, false);
                lock (_randomNewStaff)
                {
                    foreach (var item in _randomNewStaff)
                    {
                        if ((NewEmployeesPernament.isOn == false && item.IsSeasons == false) || (NewEmployeesSeasons.isOn == false && item.IsSeasons == true))
                        {
                            continue;
                        }
                        NewStaffListItem.Instantiate(NewStaffList, item, Hire, false);
                        yield return new WaitForEndOfFrame();
                    }
                }
                // staffListLoading is cleared here only when the pool exists, which RefreshWorkers
                // ensures before this coroutine starts.
                staffListLoading = false;
            }
            EnableToggleNewStaff(true);

            // The "no staff" text appears when the candidate list ends up empty, for example when
            // both new-employee filters are off.
            if (NewStaffList.childCount > 0)
            {
                NoStaffText.SetActive(false);
            }
            else
            {
                NoStaffText.SetActive(true);
            }

            yield return new WaitForEndOfFrame();
            RefreshStaffCounts();
        }
        
    }

    /// <summary>
    /// Disables the two new-employee filters and fades them to a quarter opacity while candidate
    /// rows are being built, and restores them afterwards.
    /// </summary>
    private void EnableToggleNewStaff(bool enable)
    {
        if(enable)
        {
            NewEmployeesPernament.enabled = true;
            NewEmployeesSeasons.enabled = true;
            NewEmployeesPernament.GetComponent<CanvasGroup>().alpha = 1f;
            NewEmployeesSeasons.GetComponent<CanvasGroup>().alpha = 1f;
        }
        else
        {
            NewEmployeesPernament.enabled = false;
            NewEmployeesSeasons.enabled = false;
            NewEmployeesPernament.GetComponent<CanvasGroup>().alpha = 0.25f;
            NewEmployeesSeasons.GetComponent<CanvasGroup>().alpha = 0.25f;
        }
    }

    /// <summary>
    /// Locks the three owned-staff filters and fades their shared parent group to 0.15 opacity
    /// during a rebuild.
    /// </summary>
    private void EnableToggleHireStaff(bool enable)
    {
        if (enable)
        {
            OwnedStaffPernament.transform.parent.GetComponent<CanvasGroup>().alpha = 1f;
            OwnedStaffPernament.interactable=true;
            OwnedStaffSeasons.interactable = true;
            OwnedStaffResting.interactable = true;
        }
        else
        {
            OwnedStaffPernament.transform.parent.GetComponent<CanvasGroup>().alpha = 0.15f;
            OwnedStaffPernament.interactable = false;
            OwnedStaffSeasons.interactable = false;
            OwnedStaffResting.interactable = false;
        }
    }

    /// <summary>
    /// Fills a new pool with 20 candidates from StaffHeader.Randomize() and 20 from
    /// Randomize(true). Hire replaces a hired candidate with Randomize(staff.IsSeasons).
    /// </summary>
    private void RandomNewStaff()
    {
        _randomNewStaff = new List<StaffHeader>();
        
        lock (_randomNewStaff)
        {
            for (int i = 0; i < 20; i++)
            {
                _randomNewStaff.Add(StaffHeader.Randomize());
            }
            for (int i = 0; i < 20; i++)
            {
                _randomNewStaff.Add(StaffHeader.Randomize(true));
            }
        }
    }

    /// <summary>
    /// Hire is the callback of each candidate row, and it is also re-entered from the house
    /// chooser. Seasonal staff are hired without a house. Permanent staff need a StaffBuilding;
    /// without one, the building is either taken automatically when exactly one fits or asked for
    /// through StaffHouseChooserModal. After hiring, the candidate's row and pool entry are
    /// replaced by a fresh candidate of the same kind.
    /// </summary>
    private void Hire(StaffHeader staff, StaffBuilding sBuilding)
    {
        if (staff == null) return;
        // Puts back the pin state saved before a chooser opened, so a call re-entered from the
        // chooser unpins the modal if it was unpinned before.
        IsPinned = isPinnedHireTemp;
        if (!staff.IsSeasons)
        {
            if (sBuilding == null)
            {
                // The modal is pinned while the house chooser is open, and the previous state is
                // kept for the re-entered call.
                isPinnedHireTemp = IsPinned;
                IsPinned = true;
                var building = StaffHouseChooserModal.GetBuildingIfExactOne;
                if (building != null)
                {
                    Hire(staff, building);
                    return;
                }
                StaffHouseChooserModal.Choose(
                    (h, s) => { Hire(h, s); },
                    staff, sBuilding, false, transform.localPosition);
                return;
            }

            _ownersBuilding.Hire(staff, sBuilding);
        }
        else
        {
            _ownersBuilding.Hire(staff, null);
        }

        // The row index is found before a replacement row is appended at the end, so the index
        // still points at the hired candidate's row when that row is destroyed below.
        int position = -1;
        for(int o = 0; o < NewStaffList.childCount; o++)
        {
            if(NewStaffList.GetChild(o).GetComponent<NewStaffListItem>().Staff == staff)
            {
                position = o;
                break;
            }
        }           
        StaffHeader newStaff = StaffHeader.Randomize(staff.IsSeasons);
        // Pool edits are queued until any running list build finishes, because that build
        // enumerates _randomNewStaff across frames and a change during the enumeration would
        // throw.
        StartCoroutine(AddStaffToList(newStaff));
        // The replacement gets a visible row only when its kind passes the new-employee filters.
        // Its hire button starts enabled only if a house of its kind has a free bed.
        if ((NewEmployeesPernament.isOn == false && newStaff.IsSeasons == false) || (NewEmployeesSeasons.isOn == false && newStaff.IsSeasons == true))
        {

        }
        else
        {
            List<StaffBuilding> _allBuilds = LogisticManager.Instance.GetAllBuildings<StaffBuilding>();
            bool hasBeds = _allBuilds.Any(staffBuilding => staffBuilding.HasAvailableBeds && (newStaff.IsSeasons == true && staffBuilding.IsForSeasons == true || newStaff.IsSeasons == false && staffBuilding.IsForSeasons == false));
            NewStaffListItem.Instantiate(NewStaffList, newStaff, Hire, hasBeds);
        }

        StartCoroutine(DeleteStaffFromList(staff));
        if (position != -1)
        {
            Destroy(NewStaffList.GetChild(position).gameObject);
        }
        RefreshStaffCounts();
    }
    /// <summary>
    /// Needs _canvasGroup, which StartedCoroutine assigns.
    /// </summary>
    public void CanvasModal(float value)
    {
        _canvasGroup.alpha = value;
    }
    
    /// <summary>
    /// Recomputes the same headcount and capacity labels as the list build. It then starts a pass
    /// that re-enables or disables the hire buttons now that beds may have changed.
    /// </summary>
    public void RefreshStaffCounts()
    {
        List<StaffBuilding> buildings = LogisticManager.Instance.GetAllBuildings<StaffBuilding>();
        var pernamentBuildings = buildings.Where(item => item.IsForSeasons == false);
        var seasonsBuildings = buildings.Where(item => item.IsForSeasons);

        var pernamentStaff = pernamentBuildings.SelectMany(item => item.Staff);
        var seasonsStaff = seasonsBuildings.SelectMany(item => item.Staff);

        int pernamentSum = pernamentStaff.Any() ? pernamentStaff.Count() : 0;
        int seasonsSum = seasonsStaff.Any() ? seasonsStaff.Count() : 0;
        int pernamentCapacity = pernamentBuildings.Any() ? pernamentBuildings.Sum(item => item.MaxAssignedStaffCount) : 0;
        int seasonsCapacity = seasonsBuildings.Any() ? seasonsBuildings.Sum(item => item.MaxAssignedStaffCount) : 0;

        PernamentStaffCount.text = string.Format(LocalizationManager.GetTermTranslation("PernamentStaffCount"), pernamentSum, pernamentCapacity);
        SeasonsStaffCount.text = string.Format(LocalizationManager.GetTermTranslation("SeasonsStaffCount"), seasonsSum, seasonsCapacity);
        StartCoroutine(WaiteUntilBlockButton());
    }

    /// <summary>
    /// Waits two frames so destroyed rows are gone and new rows exist. Each active candidate row's
    /// hire button is then enabled only if some house of the candidate's kind, seasonal or
    /// permanent, has a free bed.
    /// </summary>
    private IEnumerator WaiteUntilBlockButton()
    {
        yield return null;
        yield return null;
        NewStaffListItem[] items = NewStaffList.GetComponentsInChildren<NewStaffListItem>();
        for(int i=0;i< items.Length; i++)
        {
            NewStaffListItem item = items[i];
            List<StaffBuilding> _allBuilds = LogisticManager.Instance.GetAllBuildings<StaffBuilding>();
            bool hasBeds = _allBuilds.Any(staffBuilding => staffBuilding.HasAvailableBeds && (item.Staff.IsSeasons == true && staffBuilding.IsForSeasons == true || item.Staff.IsSeasons == false && staffBuilding.IsForSeasons == false));
            item.ButtonHire.interactable = hasBeds;
        }
    }

    /// <summary>
    /// Adds a candidate to the pool once no list build is enumerating it.
    /// </summary>
    private IEnumerator AddStaffToList(StaffHeader staff)
    {
        yield return new WaitWhile(() => staffListLoading);
        _randomNewStaff.Add(staff);
    }

    /// <summary>
    /// Removes a candidate from the pool once no list build is enumerating it.
    /// </summary>
    private IEnumerator DeleteStaffFromList(StaffHeader staff)
    {
        yield return new WaitWhile(() => staffListLoading);
        _randomNewStaff.Remove(staff);
    }

    /// <summary>
    /// Waits out any list build, drops the candidate from the pool, hires them through the owners
    /// building without a chosen house, then rebuilds the staff lists.
    /// </summary>
    private IEnumerator HireStaffCoroutine(StaffHeader staff)
    {
        yield return new WaitUntil(() => staffListLoading == false);
        _randomNewStaff.Remove(staff);
        _ownersBuilding.Hire(staff);
        RefreshWorkers();
        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Returns early when the modal has been destroyed (Unity's null check) or is inactive, since a
    /// coroutine cannot be started on an inactive object.
    /// </summary>
    public void RefreshWarehouse()
    {
        if (this == null || this.gameObject == null || this.gameObject.activeSelf == false) return;

        MonoBehaviourHelpers.RemoveAllChilds(WarehouseList, false);
        StartCoroutine(RefreshWarehouseCoroutine());
    }

    /// <summary>
    /// Clears the contract rows, then rebuilds them in the coroutine.
    /// </summary>
    public void RefreshContracts()
    {
        MonoBehaviourHelpers.RemoveAllChilds(Contracts.transform, true);
        StartCoroutine(RefreshContractsCoroutine());
    }

    /// <summary>
    /// The first child of Contracts is the row template, and the second is the template for the "no
    /// contract" message. Rows are added by dropdown value: 0 shows active and ended contracts, 1
    /// shows active ones, 2 shows ended ones, and 3 shows only contractCurrent.
    /// </summary>
    private IEnumerator RefreshContractsCoroutine()
    {
        GameObject _cItemPrefab = Contracts.transform.GetChild(0).gameObject;
        _cItemPrefab.gameObject.SetActive(false);

        // The active branch runs when there is at least one active contract, or when option 3 is
        // selected even with none.
        if ((ContractsManager.Instance.ContractsActive != null && ContractsManager.Instance.ContractsActive.Count > 0) || ContractsOptions.value == 3)
        {
            if(ContractsOptions.value == 0 || ContractsOptions.value == 1)
            {
                foreach (Contract c in ContractsManager.Instance.ContractsActive)
                {
                    if (c == null) continue;
                    GameObject cItem = Instantiate(_cItemPrefab);
                    cItem.transform.SetParent(Contracts.transform, false);
                    cItem.SetActive(true);
                    Text description = cItem.transform.Find("Description").GetComponent<Text>();
                    Text status = cItem.transform.Find("Status").GetComponent<Text>();

                    description.text = GameManager.GetTextWithBolds(c.ToString());
                    status.text = GameManager.GetTextWithBolds(LocalizationManager.GetTermTranslation("ContractStatus." + c.Status.ToString()));

                    ContractListItem itemContract = cItem.GetComponent<ContractListItem>();
                    itemContract.SetData(c);
                    // Active contracts can always be rejected from the list.
                    itemContract.RejectButton.SetActive(true);
                }
            }
            else if (ContractsOptions.value == 3)
            {
                Contract c = contractCurrent;
                if (c != null)
                {
                    GameObject cItem = Instantiate(_cItemPrefab);
                    cItem.transform.SetParent(Contracts.transform, false);
                    cItem.SetActive(true);


                    Text description = cItem.transform.Find("Description").GetComponent<Text>();
                    Text status = cItem.transform.Find("Status").GetComponent<Text>();

                    description.text = GameManager.GetTextWithBolds(c.ToString());
                    status.text = GameManager.GetTextWithBolds(LocalizationManager.GetTermTranslation("ContractStatus." + c.Status.ToString()));
                    // Failed and rejected contracts show their status in red, and successful ones
                    // in green. Other statuses keep the template colour.
                    if (c.Status == ContractStatus.Failed)
                    {
                        status.color = new Color32(189, 0, 0, 255);
                    }
                    else if (c.Status == ContractStatus.Success)
                    {
                        status.color = new Color32(85, 189, 0, 255);
                    }
                    else if (c.Status == ContractStatus.Rejected)
                    {
                        status.color = new Color32(189, 0, 0, 255);
                    }

                    ContractListItem itemContract = cItem.GetComponent<ContractListItem>();
                    itemContract.SetData(c);
                    // The single contract can be rejected only while it is not active yet or still
                    // active.
                    itemContract.RejectButton.SetActive(c.Status == ContractStatus.NotActive || c.Status == ContractStatus.Active);
                }
            }
            
        }

        if (ContractsOptions.value == 0 || ContractsOptions.value == 2)
        {
            // Ended contracts are listed in reverse of their stored order, none of them with a
            // reject button.
            foreach (Contract c in ContractsManager.Instance.ContractsEnded.Reverse<Contract>())
            {
                GameObject cItem = Instantiate(_cItemPrefab);
                cItem.transform.SetParent(Contracts.transform, false);
                cItem.SetActive(true);

                Text description = cItem.transform.Find("Description").GetComponent<Text>();
                Text status = cItem.transform.Find("Status").GetComponent<Text>();

                description.text = GameManager.GetTextWithBolds(c.ToString());
                status.text = GameManager.GetTextWithBolds(LocalizationManager.GetTermTranslation("ContractStatus." + c.Status.ToString()));
                if (c.Status == ContractStatus.Failed)
                {
                    status.color = new Color32(189, 0, 0, 255);
                }
                else if (c.Status == ContractStatus.Success)
                {
                    status.color = new Color32(85, 189, 0, 255);
                }
                else if (c.Status == ContractStatus.Rejected)
                {
                    status.color = new Color32(189, 0, 0, 255);
                }

                ContractListItem itemContract = cItem.GetComponent<ContractListItem>();
                itemContract.RejectButton.SetActive(false);

            }
        }

        // Waits a frame so the cleared rows are gone before counting. Two children or fewer means
        // only the two templates remain, so the "no contract" message row is added.
        yield return new WaitForEndOfFrame();

        if (Contracts.transform.childCount <= 2)
        {
            _cItemPrefab = Contracts.transform.GetChild(1).gameObject;
            _cItemPrefab.gameObject.SetActive(false);
            GameObject cItem = Instantiate(_cItemPrefab);
            cItem.transform.SetParent(Contracts.transform, false);
            cItem.SetActive(true);

            Text description = cItem.transform.Find("Description").GetComponent<Text>();
            description.text = LocalizationManager.GetTermTranslation("Contract.nocontract");
        }


        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Clicking a stored resource row opens the market modal for that resource.
    /// </summary>
    public void OnClickWarehouseListItem(StoredResource sResource)
    {
        MarketModal.Instantiate(sResource, 1);
    }

    /// <summary>
    /// Builds two groups in WarehouseList, one row per frame. First come resources in delivery,
    /// which have no click action. Then come stored resources, which open the market when clicked.
    /// Both groups use the same type filter from OverviewOptions.
    /// </summary>
    private IEnumerator RefreshWarehouseCoroutine()
    {
        List<StoredResource> delivered = LogisticManager.Instance.GetAllDeliveredResources();

        List<WarehouseListItem> warehouseLisItemDelivered = new List<WarehouseListItem>();
        foreach (var res in delivered)
        {
            switch (OverviewOptions.value)
            {
                case 1:
                    if ((res.Resource is SeedResource) == false) continue;
                    break;
                case 2:
                    if ((res.Resource is FoliageResource) == false) continue;
                    break;
                case 3:
                    if ((res.Resource is AnimalResource) == false) continue;
                    break;
                case 4:
                    if ((res.Resource is ChemicalResource) == false) continue;
                    break;
                default:
                    break;
            }

            // Delivered entries with the same Resource object share one row; each further entry is
            // passed to that row's UpdateData.
            bool itemFound = false;

            foreach (WarehouseListItem item in warehouseLisItemDelivered)
            {
                if (item.Resource.Resource == res.Resource)
                {
                    item.UpdateData(res.Amount);
                    itemFound = true;
                    break;
                }
            }

            if (itemFound == false)
            {
                WarehouseListItem wItem = WarehouseListItem.Instantiate(WarehouseList, res, null,
                    null, true, null);
                warehouseLisItemDelivered.Add(wItem);
                yield return new WaitForEndOfFrame();
            }
        }

        List<StoredResource> stored = LogisticManager.Instance.GetAllResources();

        List<WarehouseListItem> warehouseLisItem = new List<WarehouseListItem>();
        foreach (var res in stored)
        {
            switch (OverviewOptions.value)
            {
                case 1:
                    if ((res.Resource is SeedResource) == false) continue;
                    break;
                case 2:
                    if ((res.Resource is FoliageResource) == false) continue;
                    break;
                case 3:
                    if ((res.Resource is AnimalResource) == false) continue;
                    break;
                case 4:
                    if ((res.Resource is ChemicalResource) == false) continue;
                    break;
                default:
                    break;
            }

            // With the short-expiry toggle on, only stock whose offset expiry date falls within 30
            // / TimeManager.GameTimeDaysMultiplier of the current game time is kept.
            if(OverviewShortExpirationDate.isOn == true)
            {
                if (res.ExpireDateWithOffset > TimeManager.Instance.GameTime + 30 / TimeManager.GameTimeDaysMultiplier)
                {
                    continue;
                }
            }
            

            // Stored entries share a row only when both display name and expiry date match, so
            // batches of one resource with different expiry dates get separate rows.
            bool itemFound = false;

            if (warehouseLisItem != null)
                foreach (WarehouseListItem item in warehouseLisItem)
                {
                    if (item != null && item.Resource.Resource.DisplayName == res.Resource.DisplayName &&
                        item.Resource.ExpireDate == res.ExpireDate)
                    {
                        item.UpdateData(res.Amount);
                        itemFound = true;
                        break;
                    }
                }

            if (!itemFound)
            {
                WarehouseListItem wItem = WarehouseListItem.Instantiate(WarehouseList, res, OnClickWarehouseListItem, null, true, null);
                warehouseLisItem.Add(wItem);
                yield return new WaitForEndOfFrame();
            }
        }

        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Redraws the scenario tab for the current step, or for the step given when a chapter dot is
    /// clicked (-1 means current). A missing Scenerio counts as free play. Free play shows farm
    /// details instead of goals. The contracts list is redrawn at the end either way.
    /// </summary>
    private void RefreshGoals(int stepNumber =-1)
    {
        
        // Child 0 is the hidden goal template that the goal rows below are cloned from.
        GameObject goal = ScenerioConditions.transform.GetChild(0).gameObject;
        goal.gameObject.SetActive(false);
        MonoBehaviourHelpers.RemoveAllChilds(ScenerioConditions.transform, true);

        bool isFreeGame = Scenerio == null || Scenerio.IsFreeGame;
        ScenerioBody.SetActive(!isFreeGame);
        ScenerioFreeMode.SetActive(isFreeGame);

        ScenerioProgress.transform.parent.transform.parent.gameObject.SetActive(!isFreeGame);
        ScenerioImage.transform.parent.gameObject.SetActive(!isFreeGame);

        ScenerioIconFree.SetActive(isFreeGame);

        if (!isFreeGame)
        {
            // With no current step, the scenario header, goals and progress are left as they were.
            if (Scenerio.CurrentStep != null)
            {
               
                ScenerioName.text = Scenerio.IsCampaign ? Scenerio.LocalizedCampaignStageHeader() : Scenerio.LocalizedName;
                ScenerioDescription.text = Scenerio.LocalizedDescription;
                ScenerioImage.sprite = Scenerio.Icon;
                var step = stepNumber == -1 ? Scenerio.CurrentStep : Scenerio.GetStep(stepNumber);

                bool showText = !string.IsNullOrEmpty(step.TextKey);

                if (showText)
                {
                    ScenerioText.text = LocalizationManager.GetTermTranslation(step.TextKey);
                }

                ScenerioText.transform.parent.gameObject.SetActive(showText);

                // Time shown is TimeManager.PlayingTime read as seconds and split into days, hours
                // and minutes.
                var playtime = TimeSpan.FromSeconds(TimeManager.Instance.PlayingTime);
                GameTime.text = string.Format("{0}d {1}h {2}min",
                    Mathf.CeilToInt(playtime.Days),
                    Mathf.CeilToInt(playtime.Hours),
                    Mathf.CeilToInt(playtime.Minutes)
                );
                
                // Campaign dots cover steps from firstStepInChapter up to lastStepInChapter, the
                // last one excluded. For example, steps 3 to 7 with the player on step 5 while
                // viewing step 4 give dots 3, 4, 5 and 6. Dot 4 is green, dots 3 and 5 are white,
                // and dot 6 is faded and cannot be clicked.
                if (Scenerio.IsCampaign)
                {
                    int currentStepNumber = Scenerio.currentStepNumber;

                    GameObject chapterStep = ChapterSteps.GetChild(0).gameObject;
                    chapterStep.gameObject.SetActive(false);
                    // Only active children are destroyed, which keeps the hidden template at index
                    // 0.
                    foreach (Transform child in ChapterSteps)
                    {
                        if (child.gameObject.activeSelf == true)
                            Destroy(child.gameObject);
                    }

                    for (int i = Scenerio.firstStepInChapter; i < Scenerio.lastStepInChapter; i++)
                    {
                        GameObject cItem = Instantiate(chapterStep);
                        cItem.SetActive(true);
                        cItem.transform.SetParent(ChapterSteps, false);
                        // The loop variable is copied so each dot's click handler keeps its own
                        // step number instead of the value the loop ends with.
                        int j = i;
                        int currentView = stepNumber == -1 ? Scenerio.currentStepNumber : stepNumber;
                        Button button = cItem.GetComponent<Button>();
                        button.onClick.AddListener(delegate { StepDotOnClick(j); });
                        button.interactable = i <= currentStepNumber;

                        Image imageDot = cItem.GetComponent<Image>();
                        if (i == currentView)
                        {
                            imageDot.color = new Color32(80, 140, 45, 255);
                        }
                        else if (i <= currentStepNumber)
                        {
                            imageDot.color = new Color32(255, 255, 255, 255);
                        }
                        else
                        {
                            imageDot.color = new Color32(255, 255, 255, 55);
                        }

                    }
                }
                else
                {
                    ChapterSteps.gameObject.SetActive(false);
                }

                foreach (ScenerioCondition c in step.ScenerioConditions)
                {
                    // Conditions marked ShowOnlyIfLost get no row, but they still count toward the
                    // progress total below.
                    if(c.ShowOnlyIfLost==true)
                    {
                        continue;
                    }

                    GameObject goalItem = Instantiate(goal);
                    goalItem.transform.SetParent(ScenerioConditions.transform, false);
                    goalItem.SetActive(true);

                    Text target = goalItem.transform.Find("TargetText").GetComponent<Text>();
                    Text targetState = goalItem.transform.Find("StateText").GetComponent<Text>();
                    GameObject tick = goalItem.transform.Find("Tick").Find("Check").gameObject;

                    target.text = c.Target;
                    targetState.text = c.State;
                    tick.SetActive(c.Fullfiled);
                }

                // Progress is fulfilled conditions over all conditions. For example, 1 of 4 gives
                // a fill of 0.25.
                float maxGoalsCounted = step.ScenerioConditions.Count();
                float currentCount = step.ScenerioConditions.Where(c => c.Fullfiled).Count();
                ScenerioProgress.fillAmount = currentCount / maxGoalsCounted;
            }

        }
        else
        {
            // In free play the clock shows TimeManager.GameTime as seconds, not playing time.
            var playtime = TimeSpan.FromSeconds(TimeManager.Instance.GameTime);
            GameTime.text = string.Format("{0}d {1}h {2}min",
                Mathf.CeilToInt(playtime.Days),
                Mathf.CeilToInt(playtime.Hours),
                Mathf.CeilToInt(playtime.Minutes)
            );

            ScenerioName.text = LocalizationManager.GetTermTranslation("Campaign.FreeGameMode.Header");
            ScenerioDescription.text = LocalizationManager.GetTermTranslation("Campaign.FreeGameMode.Description");

            // An empty farm name falls back to the localized default configuration name.
            string farmName = string.IsNullOrEmpty(LogisticManager.Instance.FarmName)
                ? LocalizationManager.GetTermTranslation("ConfigurationNameDefault")
                : LogisticManager.Instance.FarmName;

            if (string.IsNullOrEmpty(farmName))
            {
                farmName = LocalizationManager.GetTermTranslation("ConfigurationNameDefault");
            }

            FarmNamePlayer.text = farmName;
            TerrainSeedPlayer.text = TerrainGrid.Instance.Seed.ToString();
            DifficultyPlayer.text = LocalizationManager.GetTermTranslation(LogisticManager.Instance.GetDifficultyLevel());
            CashPlayer.text = LogisticManager.Instance.CashOnStart.ToString();
        }

        RefreshContracts();
    }

    public void StepDotOnClick(int step)
    {
        RefreshGoals(step);
    }

    private void RefreshTrainings()
    {
        StartCoroutine(RefreshTrainingsCoroutine());
    }

    /// <summary>
    /// Rows are added one per frame. Clicking any row calls RefreshTrainings, so the list is
    /// rebuilt and re-sorted after each click.
    /// </summary>
    private IEnumerator RefreshTrainingsCoroutine()
    {
        if (_trainPrefab == null)
        {
            // The first lookup skips inactive objects. Because the first found item is hidden
            // before the second lookup, the second call returns a different TrainingListItem,
            // which becomes the child template.
            _trainPrefab = Trainings.transform.GetComponentInChildren<TrainingListItem>();
            _trainPrefab.gameObject.SetActive(false);
            _trainPrefabChild = Trainings.transform.GetComponentInChildren<TrainingListItem>(false);
            _trainPrefabChild.gameObject.SetActive(false);
        }

        MonoBehaviourHelpers.RemoveAllChilds(Trainings.transform, true);

        // Sort order: current untrained trainings first, then other untrained ones before trained
        // ones, and then by localized name. Trainings that are not visible are skipped.
        var trainings = TrainingsManager.Instance.Trainings
            .OrderByDescending(item => item.IsCurrent && !item.Trained)
            .ThenBy(item => item.Trained)
            .ThenBy(item => item.LocalizedName);

        foreach (TrainingInfo t in trainings)
        {
            if (!t.IsVisible) continue;

            TrainingListItem itemInstance = Instantiate(_trainPrefab);
            itemInstance.transform.SetParent(Trainings.transform, false);
            itemInstance.gameObject.SetActive(true);
            itemInstance.SetData(t, true, _trainPrefabChild);
            itemInstance.OnClick += RefreshTrainings;
            yield return new WaitForEndOfFrame();
        }
        yield return new WaitForEndOfFrame();
    }

    public void RefreshEconomy()
    {
        RefreshEconomyVoid();
    }
    /// <summary>
    /// Rebuilds the balance label, one page of the filtered transaction table, the paging controls
    /// and, unless bDrawGraph is false, the cash graph. The graph uses the full filtered history,
    /// not just the page.
    /// </summary>
    private void RefreshEconomyVoid(bool bDrawGraph=true)
    {
        if (economyHistoryTemplate == null)
        {
            economyHistoryTemplate = TransactionsHistory.GetComponentInChildren<TableItem>();
            economyHistoryTemplate.gameObject.SetActive(false);
        }

        MonoBehaviourHelpers.RemoveAllChilds(TransactionsHistory, true);
        // With the "#,#" pattern a balance of exactly zero prints as an empty string. A negative
        // balance is shown in red.
        Saldo.text = GameManager.Wallet.Cash.ToString("#,#", GameManager.NumberFormatter);

        if (GameManager.Wallet.Cash < 0f)
        {
            Saldo.color = new Color32(205, 0, 0, 255);
        }
        else
        {
            Saldo.color = new Color32(227, 227, 227, 255);
        }

        List<TransactionHistory> history = GameManager.Wallet.GetHistory(Incomes.isOn, Outcomes.isOn);

        // For the year or month period, transactions older than one year or one month before the
        // current date are removed. The date is converted to game time to compare with each item's
        // Time.
        if (Period.value > 0)
        {
            float refDate = TimeManager.Instance.GameTime;

            switch (Period.value)
            {
                case 1:
                    refDate = TimeManager.RealToGameTime(TimeManager.Instance.Date.AddYears(-1));
                    break;
                case 2:
                    refDate = TimeManager.RealToGameTime(TimeManager.Instance.Date.AddMonths(-1));
                    break;
            }

            history.RemoveAll(item => item.Time < refDate);
        }

        int iMin = int.MaxValue; int iMax = int.MinValue;
        // A page that would start past the end falls back to page 0. For example, with 250 rows,
        // page 3 starts at row 300, so page 0 is shown.
        if (this.currentHistoryPage * this.historyPageMaxSize >= history.Count)
            this.currentHistoryPage = 0;
        // Paging controls only appear when there are more than 100 rows. iMin and iMax record the
        // first and last row index shown.
        bool bPages = history.Count > this.historyPageMaxSize;
        for (int i = this.currentHistoryPage * this.historyPageMaxSize; i < history.Count; i++)
        {
            if (i >= (this.currentHistoryPage + 1) * this.historyPageMaxSize)
                break;
            TransactionHistory item = history[i];
            TableItem tableItem = Instantiate(economyHistoryTemplate);
            tableItem.transform.SetParent(TransactionsHistory, false);
            tableItem.GetComponent<LayoutElement>().enabled = true;
            tableItem.Text1.enabled = true;
            tableItem.Text2.enabled = true;
            tableItem.Text3.enabled = true;
            tableItem.Text1.text = TimeManager.DateToString(item.Time, false);
            tableItem.Text2.text = item.Amount.ToString("0");
            tableItem.Text3.text = item.Localized;
            tableItem.gameObject.SetActive(true);

            if(bPages)
            {
                iMin = Mathf.Min(i, iMin);
                iMax = Mathf.Max(i, iMax);
            }
        }

        // On page 2 of 250 rows, rows 200 to 249 are shown. Previous is visible because 200 > 0,
        // and next is hidden because 249 + 1 equals the count.
        this.HistoryPrevButton.gameObject.SetActive(bPages==false?false:(iMin>0));
        this.HistoryNextButton.gameObject.SetActive(bPages == false ? false : (iMax+1 < history.Count));


        // Setup buttons
        for (int i=0;i<5;++i)
        {
            // There are five page buttons. Once past page 2 their labels shift so the current page
            // sits in the middle button: page 4, zero-based, gives labels 3 to 7. A button is
            // hidden when its page would start past the end, and the current page's button has its
            // background image turned off.
            GameObject buttonPage = this.HistoryItemButtons.transform.GetChild(i).gameObject;
            buttonPage.gameObject.SetActive(i * this.historyPageMaxSize < history.Count);
            int i2 = i + 1;
            if (this.currentHistoryPage > 2)
                i2 += this.currentHistoryPage - 2;
            buttonPage.transform.GetChild(0).GetComponent<Text>().text = i2.ToString();
            if ((i2-1) * this.historyPageMaxSize >= history.Count)
                buttonPage.gameObject.SetActive(false);

            Image buttonPageImage = buttonPage.GetComponent<Image>();
            buttonPageImage.enabled = !((i2-1) == this.currentHistoryPage);
        }

        if (bDrawGraph)
        {
            // Graph colour is blue for incomes and outcomes, green for incomes only, red for
            // outcomes only and black for neither. Points are sorted by time first, as DrawGraph
            // needs.
            DrawGraph(history.OrderBy(h => h.Time).ToList(), Incomes.isOn ? Outcomes.isOn ? Color.blue : Color.green : Outcomes.isOn ? Color.red : Color.black, Incomes.isOn && Outcomes.isOn);
        }


    }

    /// <summary>
    /// Moves by a relative number of pages and redraws only the table, keeping the graph. A page
    /// past the end is reset to 0 by the refresh.
    /// </summary>
    public void ChangeCurrentPage(int iChange)
    {
        this.currentHistoryPage+=iChange;
        RefreshEconomyVoid(false);
    }
    /// <summary>
    /// Page buttons show 1-based labels, so the label is parsed and turned back into a zero-based
    /// page.
    /// </summary>
    public void ChangeCurrentPageItem(Text text)
    {
        int iNumber = int.Parse(text.text);
        this.currentHistoryPage = iNumber - 1;
        RefreshEconomyVoid(false);
    }

        /// <summary>
        /// Fills the transaction table without paging, one row per frame, using white for a
        /// non-negative balance, and then draws the graph for the whole filtered history.
        /// </summary>
        private IEnumerator RefreshEconomyCoroutine()
    {
        if (economyHistoryTemplate == null)
        {
            economyHistoryTemplate = TransactionsHistory.GetComponentInChildren<TableItem>();
            economyHistoryTemplate.gameObject.SetActive(false);
        }

        MonoBehaviourHelpers.RemoveAllChilds(TransactionsHistory, true);
        Saldo.text = GameManager.Wallet.Cash.ToString("#,#", GameManager.NumberFormatter);

        if (GameManager.Wallet.Cash < 0f)
        {
            Saldo.color = new Color32(205, 0, 0, 255);
        }
        else
        {
            Saldo.color = new Color32(255, 255, 255, 255);
        }

        List<TransactionHistory> history = GameManager.Wallet.GetHistory(Incomes.isOn, Outcomes.isOn);

        
        if (Period.value > 0)
        {
            float refDate = TimeManager.Instance.GameTime;

            switch (Period.value)
            {
                case 1:
                    refDate = TimeManager.RealToGameTime(TimeManager.Instance.Date.AddYears(-1));
                    break;
                case 2:
                    refDate = TimeManager.RealToGameTime(TimeManager.Instance.Date.AddMonths(-1));
                    break;
            }

            history.RemoveAll(item => item.Time < refDate);
        }

        foreach (TransactionHistory item in history)
        {
            TableItem tableItem = Instantiate(economyHistoryTemplate);
            tableItem.transform.SetParent(TransactionsHistory, false);
            tableItem.GetComponent<LayoutElement>().enabled = true;
            tableItem.Text1.enabled = true;
            tableItem.Text2.enabled = true;
            tableItem.Text3.enabled = true;
            tableItem.Text1.text = TimeManager.DateToString(item.Time, false);
            tableItem.Text2.text = item.Amount.ToString("0");
            tableItem.Text3.text = item.Localized;
            tableItem.gameObject.SetActive(true);
            yield return new WaitForEndOfFrame();
        }

        DrawGraph(history.OrderBy(h => h.Time).ToList(), Incomes.isOn ? Outcomes.isOn ? Color.blue : Color.green : Outcomes.isOn ? Color.red : Color.black, Incomes.isOn && Outcomes.isOn);
        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// One row per taken loan, filtered by the pending and paid toggles. The date comes from the
    /// dictionary value, and the row shows the loan amount, then its rate and repayment progress.
    /// </summary>
    public void RefreshLoansHistoryVoid()
    {
        if (loanHistoryTemplate == null)
        {
            loanHistoryTemplate = LoansHistory.GetComponentInChildren<TableItem>();
            loanHistoryTemplate.gameObject.SetActive(false);
        }

        MonoBehaviourHelpers.RemoveAllChilds(LoansHistory, true);

        foreach (KeyValuePair<Loan, float> item in GameManager.Wallet.TakenLoans)
        {
            if (LoanPending.isOn == false && item.Key.Payed == false)
            {
                continue;
            }

            if (LoanPayed.isOn == false && item.Key.Payed == true)
            {
                continue;
            }


            TableItem tableItem = Instantiate(loanHistoryTemplate);
            tableItem.gameObject.SetActive(true);
            tableItem.GetComponent<LayoutElement>().enabled = true;
            // SetParent keeps the world transform here, which is why the local scale is reset to 1
            // below.
            tableItem.transform.SetParent(LoansHistory);
            tableItem.Text1.enabled = true;
            tableItem.Text2.enabled = true;
            tableItem.Text3.enabled = true;
            tableItem.Text1.text = TimeManager.DateToString(item.Value, false);
            tableItem.Text2.text = item.Key.Amount.ToString("0");
            // The rate is truncated to a whole percent and the paid sum is capped at the total
            // due. For example, a rate of 0.075 with 1200 paid of 1000 due reads "7% - 1000/1000
            // $".
            tableItem.Text3.text = ((int)(item.Key.GetRate * 100f)) + "% - " + Mathf.Min(item.Key.PayedSum, item.Key.ToPay) + "/" + item.Key.ToPay + " $";
            tableItem.transform.GetComponent<RectTransform>().localScale = new Vector3(1, 1, 1);
        }
    }

    /// <summary>
    /// Shows either the renovation panel (child 1) or the upgrade panel (child 0) of the tab
    /// content, depending on CanRenovate.
    /// </summary>
    private void RefreshUpgrade()
    {
        bool renovationMode = _ownersBuilding.CanRenovate();

        GameObject tabConent = UpgradeTab.GetComponent<ExtendedToggle>().TabContent;

        tabConent.transform.GetChild(0).gameObject.SetActive(!renovationMode);
        tabConent.transform.GetChild(1).gameObject.SetActive(renovationMode);

        if (renovationMode)
        {
            string element = LocalizationManager.GetTermTranslation("OwnersBuildingRenovate0");

            // Lower renovation stages list more damaged parts. Stage 1 lists all three, stage 3
            // lists parts 2 and 3, stages 4 to 7 list only part 3, and stage 8 or more lists none.
            if (_ownersBuilding.RenovationStage < 2)
            {
                element += "\n- " + LocalizationManager.GetTermTranslation("OwnersBuildingRenovate1");
            }

            if (_ownersBuilding.RenovationStage < 4)
            {
                element += "\n- " + LocalizationManager.GetTermTranslation("OwnersBuildingRenovate2");
            }

            if (_ownersBuilding.RenovationStage < 8)
            {
                element += "\n- " + LocalizationManager.GetTermTranslation("OwnersBuildingRenovate3");
            }

            DestroyedElement.text = element;
            return;
        }

        ImageUpgradeFrom.sprite = _ownersBuilding.Icon;
        ImageUpgradeTo.sprite = _ownersBuilding.UpgradedBuildingPrefab.Icon;
        NameUpgradeFrom.text = _ownersBuilding.DisplayName;
        NameUpgrageTo.text = _ownersBuilding.UpgradedBuildingPrefab.DisplayName;
        BuildingDescription.text = _ownersBuilding.UpgradedBuildingPrefab.LocalizeDescription;
        TextMessage.text = _ownersBuilding.UpgradedBuildingPrefab.GetPrice.ToString("#,0", GameManager.NumberFormatter);
        // The upgrade button works only when the building can be upgraded and enough money is
        // available.
        OkButton.interactable = _ownersBuilding.HasEnoughMoneyToUpgrade && _ownersBuilding.IsUpgradeable;
    }

    private void RefreshUpgradeBuild()
    {
        Close();
    }

    /// <summary>
    /// Returns without paying when the price is above the current cash. The OK button is hidden
    /// before paying, so the upgrade cannot be started a second time from this window.
    /// </summary>
    public void ButtonUpgradeOkClick()
    {
        if (_ownersBuilding.UpgradedBuildingPrefab.GetPrice > Wallet.Instance.Cash)
        {
            return;
        }

        OkButton.gameObject.SetActive(false);
        GameManager.Wallet.Pay("BUILDING." + _ownersBuilding.UpgradedBuildingPrefab.Name, _ownersBuilding.UpgradedBuildingPrefab.GetPrice);
        StartCoroutine(BuildCoroutine());
    }

    /// <summary>
    /// Position and rotation are read before the old building is destroyed. The upgraded prefab is
    /// placed there under the user objects root, and the modal closes one frame later.
    /// </summary>
    IEnumerator BuildCoroutine()
    {
        Vector3 position = _ownersBuilding.transform.position;
        Quaternion rotation = _ownersBuilding.transform.rotation;
        _ownersBuilding.Destroy();

        GameManager.UIModelView.HideProjector();

        OwnersBuilding newOnwersBuilding = Instantiate(_ownersBuilding.UpgradedBuildingPrefab);
        newOnwersBuilding.transform.position = position;
        newOnwersBuilding.transform.rotation = rotation;
        newOnwersBuilding.transform.parent = GameManager.UserObjectsRoot.transform;

        yield return new WaitForEndOfFrame();
        Close();
    }

    /// <summary>
    /// New loans require TrainingFactor.LoansLevelAcces above 0. Otherwise a message naming the two
    /// trainings is shown and the list is left alone.
    /// </summary>
    private void RefreshLoans()
    {
        bool loansAvailable = TrainingFactor.LoansLevelAcces > 0;
        NewLoanContainer.gameObject.SetActive(loansAvailable);
        NewLoanNeedTraining.gameObject.SetActive(!loansAvailable);
        if (!loansAvailable)
        {
            NewLoanNeedTrainingText.text =
                string.Format(LocalizationManager.GetTermTranslation("LoansUnavailable"),
                    LocalizationManager.GetTermTranslation("TRAININGS.42.Title") + "\n- " + LocalizationManager.GetTermTranslation("TRAININGS.28.Title"))
                ;
            return;
        }

        if (_newLoanPrefab == null)
        {
            _newLoanPrefab = LoansListContainer.GetComponentInChildren<LoansToTakeOutListItem>();
            _newLoanPrefab.gameObject.SetActive(false);
        }

        MonoBehaviourHelpers.RemoveAllChilds(LoansListContainer.transform, true);

        foreach (Loan loan in GameManager.Wallet.AllAvailableLoans)
        {
            LoansToTakeOutListItem itemInstance = Instantiate(_newLoanPrefab);
            itemInstance.transform.SetParent(LoansListContainer.transform, false);
            itemInstance.gameObject.SetActive(true);
            itemInstance.transform.localScale = Vector3.one;
            LoansToTakeOutListItem loanItem = itemInstance.GetComponent<LoansToTakeOutListItem>();
            loanItem.SetData(loan, OnTake);
        }
    }

    /// <summary>
    /// Takes the chosen loan and rebuilds the offer list.
    /// </summary>
    private void OnTake(Loan loan)
    {
        GameManager.Wallet.TakeLoan(loan);
        RefreshLoans();
    }

    /// <summary>
    /// The auto-trade frequency text depends on the building size: below M uses frequency 1, M uses
    /// frequency 2, and larger sizes use frequency 3.
    /// </summary>
    public void RefreshTradersVoid()
    {
        string sSize = this.Building.BuildingSize < BuildingSize.M ? "AutotradeFrequency1" : (this.Building.BuildingSize == BuildingSize.M ? "AutotradeFrequency2" : "AutotradeFrequency3");
        AutoTradeInfo.text = string.Format(LocalizationManager.GetTermTranslation("AutotradeInfo"), LocalizationManager.GetTermTranslation(sSize));
        MonoBehaviourHelpers.RemoveAllChilds(TradersContainer, false);
        StartCoroutine(RefreshTradersCoroutine());
    }

    /// <summary>
    /// Only entries with a resource are listed, one row per frame. Resources already in storage
    /// (matched by display name) come first, then the rest, each group sorted by localized name.
    /// </summary>
    private IEnumerator RefreshTradersCoroutine()
    {
        var tradeResS = LogisticManager.Instance.TradeResourcesS.Where(item => item.resource != null);
        var tradeResSOrder = tradeResS.OrderBy<TradeResourcesStruct, int>(item => LogisticManager.Instance.GetAllResources().Where(s => s.Resource.DisplayName == item.resource.DisplayName).Any()?0:1)
            .ThenBy(x => x.resource.LocalizedName);


        foreach (TradeResourcesStruct res in tradeResSOrder)
        {
            TradeListItem.Instantiate(TradersContainer, res.resource, null, res.resourceAmount, res.infinityResource, res.isOnRes);
            yield return new WaitForEndOfFrame();
        }
    }

    public void BuyMoreLand()
    {
        TerrainGrid.Instance.UserField.BuyMoreLand();
    }


    /// <summary>
    /// With fewer than two transactions both graphs are cleared and nothing is drawn. Otherwise
    /// transactions are grouped by calendar day, taken by converting game time to a real date,
    /// truncating it and converting back. This needs the list sorted by time, so that a date equal
    /// to the last one means the same day.
    /// </summary>
    private void DrawGraph(List<TransactionHistory> transactions, Color color, bool both)
    {
        ClearGraphs();

        if (transactions.Count < 2)
            return;

        var points = new List<Vector2>();
        float lastDate = -1f;

        for (var i = 0; i < transactions.Count; i++)
        {
            var date = TimeManager.RealToGameTime(TimeManager.GameToRealTime(transactions[i].Time).Date);

            if (lastDate < date)
            {
                // With both incomes and outcomes shown, a day's point starts from the balance
                // before its first transaction, so the line tracks cash. Otherwise it is the day's
                // net. For example, SaldoBefore 1000 with +200 and -50 gives 1150, or 150 when
                // only one side is shown.
                points.Add(new Vector2(date, (both ? transactions[i].SaldoBefore : 0f) + transactions[i].Amount));
                lastDate = date;
            }
            else
            {
                var point = points[points.Count - 1];
                point.y += transactions[i].Amount;
                points[points.Count - 1] = point;
            }
        }

        if (_graphsHelper == null)
        {
            GameObject gg = Instantiate(GraphsHelperPrefab);
            _graphsHelper = gg.GetComponent<GraphsHelper2>();
            _graphsHelper.IsEconomyGraph();
        }

        RectTransform tr = TransactionsHistory.GetComponent<RectTransform>();

        float maxX = points.Max(p => p.x);
        float minX = points.Min(p => p.x);
        // The axis labels use ceilings of the extreme y values. The middle value comes from
        // integer division before rounding: min 100 and max 251 give 175.
        int maxGraph = Mathf.CeilToInt(points.Max(p => p.y));
        int minGraph = Mathf.CeilToInt(points.Min(p => p.y));
        int midGraph = Mathf.RoundToInt((maxGraph + minGraph) / 2);

        _graphsHelper.Create(new Rect(minX, minGraph, maxX - minX, maxGraph - minGraph), points, color);
        MinValueText.text = minGraph.ToString("#,0", GameManager.NumberFormatter);
        MidValueText.text = midGraph.ToString("#,0", GameManager.NumberFormatter);
        MaxValueText.text = maxGraph.ToString("#,0", GameManager.NumberFormatter);
    }
    /// <summary>
    /// Rebuilds the report tab from wallet incomes, wallet outcomes or production history. The
    /// first toggle that is on wins, in that order. Rows are merged by name into the foliage,
    /// animal, production or other section, or all into the single section in production mode. Each
    /// section's row container is its child at index 2.
    /// </summary>
    public void RefreshReports()
    {
        Transform foliageContent = ReportFoliage.transform.GetChild(2);
        Transform aniamlsContent = ReportAniamls.transform.GetChild(2);
        Transform productionContent = ReportProduction.transform.GetChild(2);
        Transform otherContent = ReportOther.transform.GetChild(2);
        Transform singleContent = ReportSingle.transform.GetChild(2);

        List<TransactionHistory> history = new List<TransactionHistory>();
        // Filter
        if (ReportIncomeToggle.isOn == true)
        {
            history = GameManager.Wallet.GetHistory(true, false);
        }
        else if(ReportOutcomeToggle.isOn == true)
        {
            history = GameManager.Wallet.GetHistory(false, true);
        }
        else if (ReportProductionToggle.isOn == true)
        {
            // Production entries are turned into transaction records named after the product, with
            // the produced amount passed in both amount arguments.
            Dictionary<string, HistoryListSaveData> productTransactionHistory = LogisticManager.Instance.ProducedResources;
            foreach (string name in productTransactionHistory.Keys)
            {
                HistoryListSaveData historyData = productTransactionHistory[name];

                foreach (HistoryListItemSaveData historyitem in historyData.Data)
                {
                    TransactionHistory item = new TransactionHistory(name, 0, historyitem.Amount, historyitem.Date, historyitem.Amount, null);
                    history.Add(item);
                }
            }
        }

        // Filter by date
        UpdateHistoryByDate(history);

        ReportItem.gameObject.SetActive(true);
        GameObject goal = ReportItem;
        ReportItem.gameObject.SetActive(false);

        // The shared report graph is moved out of the row containers before they are cleared, so
        // clearing them does not take it along. It is hidden until GetGraphResource asks for it.
        ReportGraph.transform.SetParent(foliageContent.transform.parent.transform.parent);
        ReportGraph.gameObject.SetActive(false);

        MonoBehaviourHelpers.RemoveAllChilds(foliageContent, true);
        MonoBehaviourHelpers.RemoveAllChilds(aniamlsContent, true);
        MonoBehaviourHelpers.RemoveAllChilds(productionContent, true);
        MonoBehaviourHelpers.RemoveAllChilds(otherContent, true);
        MonoBehaviourHelpers.RemoveAllChilds(singleContent, true);

        bool bProduction = ReportProductionToggle.isOn;
        ReportFoliage.gameObject.SetActive(!bProduction);
        ReportAniamls.gameObject.SetActive(!bProduction);
        ReportProduction.gameObject.SetActive(!bProduction);
        ReportOther.gameObject.SetActive(!bProduction);
        ReportSingle.gameObject.SetActive(bProduction);

        // Children whose names contain "Income" or "Outcome" follow the matching toggle. In
        // production mode both toggles are off, so both groups are hidden.
        List<GameObject> gameObjects = ReportFoliage.transform.parent.gameObject.FindChildrenWithNameContains(true, true, "Income");
        foreach (var go in gameObjects)
        {
            go.SetActive(ReportIncomeToggle.isOn);
        }
        gameObjects = ReportFoliage.transform.parent.gameObject.FindChildrenWithNameContains(true, true, "Outcome");
        foreach (var go in gameObjects)
        {
            go.SetActive(ReportOutcomeToggle.isOn);
        }

        reportListItems.Clear();

        foreach (TransactionHistory itemHistory in history)
        {
            // Names are matched to resources by display name. Names with no resource are kept only
            // when IsOtherReport accepts them.
            Resource res = GameManager.AllResources.Where(item => item.DisplayName == itemHistory.Name).FirstOrDefault();

            if(res == null && IsOtherReport(itemHistory.Name) == false)
            {
                continue;
            }

            ReportListItem lblExistsItem = reportListItems.Where(item => item.GetName() == itemHistory.Name).FirstOrDefault();
            if (lblExistsItem != null)
            {
                // A repeated name adds to its existing row instead of creating one. In production
                // mode the first value is 0 and the volume goes in the second value.
                lblExistsItem.AddData(bProduction ? 0 : itemHistory.Volume, bProduction ? itemHistory.Volume : itemHistory.Amount);
                continue;
            }

            Transform refTransform = null;
            Sprite sprite = null;
            if (res != null)
            {
                // Honey counts as an animal resource, and seeds go to the other section, like
                // names that are not resources.
                if (res.Type == ResourceModType.FoliageResources)
                {
                    refTransform = foliageContent;
                }
                else if (res.Type == ResourceModType.AnimalResources || res.Type == ResourceModType.HoneyResource)
                {
                    refTransform = aniamlsContent;
                }
                else if (res.Type == ResourceModType.ProductionResource)
                {
                    refTransform = productionContent;
                }
                else if (res.Type == ResourceModType.SeedResources)
                {
                    refTransform = otherContent;
                }

                sprite = res.Sprite;
            }
            else
            {
                refTransform = otherContent;
            }

            if (bProduction)
            {
                refTransform = singleContent;
            }    

            GameObject lblReport = Instantiate(goal);
            lblReport.transform.SetParent(refTransform, false);
            lblReport.SetActive(true);
            if (sprite == null)
            {
                sprite = GetOtherSprite(itemHistory.Name);
            }

            ReportListItem lblReportItem = lblReport.GetComponent<ReportListItem>();
            if (bProduction)
            {
                lblReportItem.SetData(sprite, itemHistory.Name, 0, itemHistory.Volume);
            }
            else
            {
                lblReportItem.SetData(sprite, itemHistory.Name, itemHistory.Volume, itemHistory.Amount);
            }

            reportListItems.Add(lblReportItem);
        }

        // Section visibility is decided a frame later, after the cleared rows are actually gone.
        StartCoroutine(RefreshUI(foliageContent, aniamlsContent, productionContent, otherContent, singleContent));
    }

    private IEnumerator RefreshUI(Transform foliageContent, Transform aniamlsContent, Transform productionContent, Transform otherContent, Transform singleContent)
    {
        yield return new WaitForEndOfFrame();
        // A section whose container holds rows shows all of its parts and its background image. An
        // empty section keeps only its first child.
        EnableReport(foliageContent.GetChildCount(true) > 0, ReportFoliage);
        EnableReport(aniamlsContent.GetChildCount(true) > 0, ReportAniamls);
        EnableReport(productionContent.GetChildCount(true) > 0, ReportProduction);
        EnableReport(otherContent.GetChildCount(true) > 0, ReportOther);
        EnableReport(singleContent.GetChildCount(true) > 0, ReportSingle);

    }

    /// <summary>
    /// Lists the non-resource transaction names that still get report rows. Machine and animal
    /// entries are matched by name prefix, and the rest by exact name. GetOtherSprite gives each of
    /// them an icon.
    /// </summary>
    public bool IsOtherReport(string sItemName)
    {
        if (sItemName== "WindTurbineEnergy"
            || sItemName == "TreeGrants"
            || sItemName.Contains("MACHINE.")
            || sItemName == "WALLET.Sell.ContractProfit"
            || sItemName == "WALLET.Pay.BuingMachine"
            || sItemName == "Wages"
            || sItemName == "BuildingMonthlyCost"
            || sItemName == "WALLET.Pay.Vet"
            || sItemName == "WALLET.Pay.Inseminator"
            || sItemName.Contains("ANIMAL.")
            )
        {
            return true;
        }
        return false;
    }

    public Sprite GetOtherSprite(string sItemName)
    {
        if (sItemName == "WindTurbineEnergy")
        {
            Building bTurbine = GameManager.Buildings.Where(item => item is WindTurbineBuilding).FirstOrDefault();
            return bTurbine.GetIconSmall;
        }
        else if(sItemName == "TreeGrants")
        {
            Building bTreeFarm = GameManager.Buildings.Where(item => item is TreeBuilding).FirstOrDefault();
            return bTreeFarm.GetIconSmall;
        }
        else if(sItemName.Contains("MACHINE."))
        {
            // Machine and animal names carry a prefix that is stripped to find the object by Name.
            // A missing object yields no sprite.
            string machineName = sItemName.Replace("MACHINE.", string.Empty);
            Machine mIcon = GameManager.Machines.Where(item => item.Name == machineName).FirstOrDefault();
            if (mIcon == null) return null;
            return mIcon.Image;
        }
        else if (sItemName == "WALLET.Sell.ContractProfit")
        {
            return GameManager.ContractIcon;
        }
        else if (sItemName == "WALLET.Pay.BuingMachine")
        {
            return GameManager.MachineIcon;
        }
        else if (sItemName == "Wages")
        {
            return GameManager.StaffIcon;
        }
        else if (sItemName == "BuildingMonthlyCost")
        {
            return GameManager.MoneyIcon;
        }
        else if (sItemName == "WALLET.Pay.Vet")
        {
            return GameManager.VetIcon;
        }
        else if (sItemName == "WALLET.Pay.Inseminator")
        {
            return GameManager.LoveIcon;
        }
        else if (sItemName.Contains("ANIMAL."))
        {
            string animalName = sItemName.Replace("ANIMAL.", string.Empty);
            Animal mIcon = GameManager.Animals.Where(item => item.Name == animalName).FirstOrDefault();
            if (mIcon == null) return null;
            return mIcon.Sprite;
        }

        return null;
    }

    /// <summary>
    /// Every child from index 1 onward, and the section's own image, follow enable.
    /// </summary>
    public void EnableReport(bool enable, GameObject Report)
    {
        for(int i =0;i<Report.transform.childCount;i++)
        {
            if(i==0) // button zawsze ma byc on
            {
                continue;
            }
            Report.transform.GetChild(i).gameObject.SetActive(enable);
        }
        Report.gameObject.GetComponent<Image>().enabled = enable;
    }

    /// <summary>
    /// Shows one resource's graph at a time. Every other row that currently shows its graph is
    /// toggled off through ReportOnClick, then the named resource's history is filtered by the
    /// report period and drawn in green.
    /// </summary>
    public void ReportGraphDraw(string sResName)
    {
        foreach (ReportListItem lblItem in reportListItems)
        {
            if (lblItem.GetShowGraph() == false ||lblItem.GetName() == sResName)
            {
                continue;
            }
            lblItem.ReportOnClick();
        }
        if (_reportHelper == null)
        {
            GameObject go = Instantiate(GraphsHelperPrefab);
            _reportHelper = go.GetComponent<GraphsHelper2>();
            _reportHelper.IsEconomyGraph();
        }


        bool bIncomes = ReportIncomeToggle.isOn;
        bool bOutcomes = ReportOutcomeToggle.isOn;
        List<TransactionHistory> data = new List<TransactionHistory>();

        if (ReportProductionToggle.isOn == true)
        {
            Dictionary<string, HistoryListSaveData> productTransactionHistory = LogisticManager.Instance.ProducedResources;
            foreach (string name in productTransactionHistory.Keys)
            {
                HistoryListSaveData historyData = productTransactionHistory[name];

                foreach (HistoryListItemSaveData historyitem in historyData.Data)
                {
                    if (name != sResName) continue;
                    TransactionHistory item = new TransactionHistory(name, 0, historyitem.Amount, historyitem.Date, historyitem.Amount, null);
                    data.Add(item);
                }
            }
        }
        else
        {
            // Outside production mode the graph uses the same income and outcome toggles as the
            // report list, limited to transactions with this exact name.
            data = GameManager.Wallet.GetHistory(bIncomes, bOutcomes).Where(item => item.Name == sResName).ToList();
        }

        UpdateHistoryByDate(data);
        DrawGraphReport(data.OrderBy(h => h.Time).ToList(),  Color.green, false);
        
    }

    /// <summary>
    /// The economy graph and the report graph are both cleared before either is redrawn, so only
    /// one is ever on screen.
    /// </summary>
    private void ClearGraphs()
    {
        if (_graphsHelper != null)
        {
            _graphsHelper.Clear();
        }
        if (_reportHelper != null)
        {
            _reportHelper.Clear();
        }
    }

    /// <summary>
    /// Uses the same per-day grouping as DrawGraph, with extra steps so a single point or a flat
    /// line still gets a drawable area.
    /// </summary>
    private void DrawGraphReport(List<TransactionHistory> transactions, Color color, bool both)
    {
        ClearGraphs();

        if (transactions.Count < 2)
        {
            // A single transaction is duplicated so the loop below has two entries.
            transactions.Add(transactions.FirstOrDefault());
        }
        

        List<Vector2> points = new List<Vector2>();
        float lastDate = -1f;

        for (var i = 0; i < transactions.Count; i++)
        {
            var date = TimeManager.RealToGameTime(TimeManager.GameToRealTime(transactions[i].Time).Date);

            if (lastDate < date)
            {
                points.Add(new Vector2(date, (both ? transactions[i].SaldoBefore : 0f) + transactions[i].Amount));
                lastDate = date;
            }
            else
            {
                var point = points[points.Count - 1];
                point.y += transactions[i].Amount;
                points[points.Count - 1] = point;
            }
        }

        RectTransform tr = TransactionsHistory.GetComponent<RectTransform>();

        // When everything falls on one day, a second point is added at three quarters of that x,
        // or at 0.5 when x is about zero. For example, (40, 300) gains (30, 300), giving a width
        // of 10.
        if (points.Count < 2)
        {
            points.Add(new Vector2((points.FirstOrDefault().x > Mathf.Epsilon ? points.FirstOrDefault().x * 0.75f: 0.5f), points.FirstOrDefault().y));
        }

        float maxX = points.Max(p => p.x);
        float minX = points.Min(p => p.x);
        int maxGraph = Mathf.CeilToInt(points.Max(p => p.y));
        int minGraph = Mathf.CeilToInt(points.Min(p => p.y));
        int midGraph = Mathf.RoundToInt((maxGraph + minGraph) / 2);

        // A flat line is widened by one on each side. A value of 300 gives a range of 299 to 301,
        // while the middle label, computed earlier, still reads 300.
        if(maxGraph == minGraph)
        {
            minGraph -= 1;
            maxGraph += 1;
        }

        _reportHelper.Create(new Rect(minX, minGraph, maxX - minX, maxGraph - minGraph), points, color);
        ReportGraphMid.text = midGraph.ToString("#,0", GameManager.NumberFormatter);
        ReportGraphMax.text = maxGraph.ToString("#,0", GameManager.NumberFormatter);
        ReportGraphMin.text = minGraph.ToString("#,0", GameManager.NumberFormatter);
        
    }



    /// <summary>
    /// Filters the list in place by the report period dropdown: 1 keeps the last year and 2 keeps
    /// the last month, both measured from TimeManager.Instance.Date. Value 0 keeps everything.
    /// </summary>
    public void UpdateHistoryByDate(List<TransactionHistory> history)
    {
        if (ReportDropdown.value > 0)
        {
            float refDate = TimeManager.Instance.GameTime;

            switch (ReportDropdown.value)
            {
                case 1:
                    refDate = TimeManager.RealToGameTime(TimeManager.Instance.Date.AddYears(-1));
                    break;
                case 2:
                    refDate = TimeManager.RealToGameTime(TimeManager.Instance.Date.AddMonths(-1));
                    break;
            }

            history.RemoveAll(item => item.Time < refDate);
        }
    }

    /// <summary>
    /// The graph helpers were instantiated as separate objects, so they are destroyed here along
    /// with the modal. Warehouse rows get Return called on them, and Instance is cleared last.
    /// </summary>
    public void OnDestroy()
    {
        if (_graphsHelper != null)
        {
            Destroy(_graphsHelper.gameObject);
        }
        if (_reportHelper != null)
        {
            Destroy(_reportHelper.gameObject);
        }

        foreach(ResourceListItem resourceListItem in WarehouseList.GetComponentsInChildren<ResourceListItem>())
        {
            resourceListItem.Return();
        }

        base.OnDestroy();
        Instance = null;
    }
    /// <summary>
    /// Finds an opened owner's building modal, draws the named resource's report graph there and
    /// returns the shared graph object for the caller to place. Returns null when no such modal is
    /// open.
    /// </summary>
    public static GameObject GetGraphResource(string sResName)
    {
        OwnersBuildingModal owner = GameManager.UIModelView.OpenedModals.Where(item => item is OwnersBuildingModal).FirstOrDefault() as OwnersBuildingModal;
        if (owner == null) return null;
        owner.ReportGraphDraw(sResName);
        return owner.ReportGraph;
    }
}
