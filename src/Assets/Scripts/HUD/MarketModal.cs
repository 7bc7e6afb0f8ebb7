/*
 * Runs a market window in three modes held in the static Mode field: 0 buys from the catalogue, 1
 * sells warehouse stock, and 2 compares price histories on a graph. Instantiate sets Mode and an
 * optional resource to preselect before the prefab is created, so Start and the list-building
 * coroutine can read them. The list is rebuilt over several frames by InitControlsCoroutine, which
 * is guarded by loadingList and dims the tabs through InteractiveObject while it runs. Clicking an
 * item stores selectedResource, which amount clamping, price totals, warehouse texts and the graph
 * all read. A separate coroutine redraws the price graph once per game day.
 */
using Assets.Scripts.Models;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

/// <summary>
/// Derives from Modal; Start and Update do their own work first and call the base versions last.
/// </summary>
public class MarketModal : Modal
{
    [Header("HUD Objects")]
    public RawImage GraphRawImage;
    public GameObject ChoosersContainer;
    public Text MaxValueText;
    public Text MidValueText;
    public Text MinValueText;
    /// <summary>
    /// Colors[i] colours the i-th graph line and the i-th compare tile, so it needs at least as
    /// many entries as there are resources on the graph at once.
    /// </summary>
    public Color[] Colors = new Color[5];
    /// <summary>
    /// Number of most recent price history points that are plotted; it is also used as the x width
    /// of the graph bounds.
    /// </summary>
    public int LastDaysCount = 50;
    private GraphsHelper2 _graphsHelper;
    private ResourceChooser[] _resourceChoosers;
    /// <summary>
    /// List items currently shown in ResourcesContainer; each one is handed back with Return() when
    /// the list is rebuilt or the modal is destroyed.
    /// </summary>
    private List<ResourceListItem> resourceListItemPool = new List<ResourceListItem>();
    /// <summary>
    /// Compare tiles in CompareGrid, kept in display order so that tile i and graph line i share
    /// Colors[i].
    /// </summary>
    private List<ResourceListItem> _compareList = new List<ResourceListItem>();
    /// <summary>
    /// Market day count taken when Start runs.
    /// </summary>
    private int _lastMarketDaysGraph = 0;

    public Transform ResourcesContainer;
    public Scrollbar ResoruceScrollbar;
    public Text CurrentState;
    public Text CurrentStateInStore;
    public Text Efficiency;
    public InputField AmountInput;
    public Image SelectedIcon;
    public Text SelectedName;
    public Text SelectedPrice;
    public Text OverallPrice;
    public Text GrowthTime;
    public Toggle BuyTab;
    public Toggle SellTab;
    public Toggle MarketTab;
    public Button BuyBtn;
    public Button SellBtn;
    public Button TradeButton;
    public Transform OperationPanel;
    public Transform BuySellPanel;
    public Transform CompareGrid;
    public GameObject BuyPanel;
    public GameObject BuildPanel;
    public Dropdown Filter;
    public InputField SearchInput;
	private int _view;
    /// <summary>
    /// Static resource to preselect the next time the list is built; it is set to null as soon as
    /// the matching row is found, so it is used only once.
    /// </summary>
    public static StoredResource sotredViewResource = null;
    public static int View = 0;
    /// <summary>
    /// Set in Start and set back to null in OnDestroy.
    /// </summary>
    public static MarketModal Instance;
    /// <summary>
    /// True while InitControlsCoroutine runs; InitControls and OnViewChanged check it so that a
    /// second rebuild does not start over the first.
    /// </summary>
    bool loadingList = false;
    /// <summary>
    /// Makes UpdateSellListCoroutine runs wait for each other instead of editing the same rows at
    /// the same time.
    /// </summary>
    bool _updatingSellList = false;
    /// <summary>
    /// 0 buy, 1 sell, 2 market compare. It is static, so the last tab chosen is remembered between
    /// openings; Instantiate and OnViewChanged set it.
    /// </summary>
    public static int Mode = 0;
    /// <summary>
    /// Static copy of the dropdown index, written in OnViewChanged and applied again in Start.
    /// </summary>
    public static int LastFilter = 0;
    /// <summary>
    /// Resource shown in the operation panel. OnAmountChanged, RefreshPrice, BuyAction and
    /// SellAction read its Resource, so a row has to be selected before they are called.
    /// </summary>
    StoredResource selectedResource;
    Coroutine _drawResourcesGraphCoroutine = null;
    private static MarketModal _prefab;

    [Header("Prefabs")]
    public GameObject GraphsHelperPrefab;
    bool _amountLess = false;
    bool _amountMore = false;
    /// <summary>
    /// Counts down by 0.05 each frame while a +/- button is held, starting from 5. Nothing changes
    /// until it reaches 4, which takes about 20 frames. From 4 to 2 each frame steps by 1, from 2
    /// to 0 by a tenth of BaseMarketAmount, and below 0 by the larger BaseMarketAmount steps.
    /// </summary>
    float _amountButtonTimer = 5;
    float _timerStart = 4;
    float _timerDec = 2;

    private void Start()
    {
        Instance = this;
        // The choosers are looked up only once; GetSelectedResources reads them.
        if (_resourceChoosers == null) _resourceChoosers = ChoosersContainer.GetComponentsInChildren<ResourceChooser>();

        // Only Mode 1 switches a tab on here.
        if (Mode == 1) SellTab.isOn = true;

        _lastMarketDaysGraph = MarketManager.Instance.Days;

        // The order of these options must match the indexes 0 to 6 tested in GetResourceFiltrType
        // and in the filter switches of InitControlsCoroutine.
        Filter.AddOptions(new List<string> { LocalizationManager.GetTermTranslation("Market.DropDown.All"), 
                                            LocalizationManager.GetTermTranslation("Market.DropDown.Seeds"),
                                            LocalizationManager.GetTermTranslation("Market.DropDown.FoliageResources"), 
                                            LocalizationManager.GetTermTranslation("Market.DropDown.AnimalsResources"),
                                            LocalizationManager.GetTermTranslation("Market.DropDown.ChemicalResources"), 
                                            LocalizationManager.GetTermTranslation("Market.DropDown.ProductionResources"),
                                            LocalizationManager.GetTermTranslation("Market.DropDown.OtherResources")});
        Filter.value = LastFilter;
        Filter.RefreshShownValue();

        // The list is built by a coroutine, while warehouse texts are refreshed every 2 real
        // seconds for as long as the modal exists.
        StartCoroutine(StartedCoroutine());
        StartCoroutine(WarehouseCoroutine());

        // AllowThousands lets text formatted with group separators, such as "1,000.50", parse
        // back. force is true so the value is clamped even when the text already equals the
        // number.
        AmountInput.onValueChanged.AddListener((val) =>
        {
            float f = 0;
            if (float.TryParse(val, NumberStyles.Float | NumberStyles.AllowThousands, GameManager.NumberFormatter, out f))
            {
                OnAmountChanged(f, true);
            }
        });

        // Every change to the search text goes through OnViewChanged, which clears the selection
        // and rebuilds the list.
        SearchInput.onValueChanged.AddListener((val) =>
        {
            OnViewChanged();
        });

        TradeButton.onClick.AddListener(() => {
            GameManager.UIModelView.ShowOwnersBuildingView(OwnersBuildingModal.MarketView);
        });

        AmountInput.textComponent.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 0);

        // These registrations are undone in OnDestroy.
        UiManager.Instance.RegisterInput(AmountInput);
        UiManager.Instance.RegisterInput(SearchInput);
        base.Start();
    }

    private void Update()
    {
        // Held minus button. Example with BaseMarketAmount 100 and value 347: in the 2 to 0 phase
        // the value drops to 340 and then to 330; once the timer is below 0 it drops to 300 and
        // then to 290. The result never goes below 1.
        if (_amountLess)
        {
            // float.Parse throws if the field does not hold a number in
            // GameManager.NumberFormatter's format, so this depends on the text having been
            // written by OnAmountChanged.
            float value = float.Parse(AmountInput.text, GameManager.NumberFormatter);
            _amountButtonTimer -= 0.05f;
            if (_amountButtonTimer <= _timerStart && _amountButtonTimer > _timerDec)
            {
                value--;
                value = Mathf.Max(1, value);
            }
            else if (_amountButtonTimer <= _timerDec && _amountButtonTimer > 0)
            {
                value -= value % (selectedResource.Resource.BaseMarketAmount / 10);
                value = Mathf.Max(1, value - selectedResource.Resource.BaseMarketAmount / 10);
            }
            else if (_amountButtonTimer <= 0)
            {
                value -= value % selectedResource.Resource.BaseMarketAmount;
                value = Mathf.Max(1, value - selectedResource.Resource.BaseMarketAmount / 10);
            }
            OnAmountChanged(value);
        }
        else if (!_amountMore && _amountButtonTimer < 4.9f)
        {
            _amountButtonTimer = 5f;
        }
        // Held plus button. With BaseMarketAmount 100 and value 347, the 2 to 0 phase rounds up to
        // 350 (347 - 7 + 10) and the phase below 0 rounds up to 400 (347 - 47 + 100).
        // OnAmountChanged then clamps the result.
        if (_amountMore)
        {
            float value = float.Parse(AmountInput.text, GameManager.NumberFormatter);
            _amountButtonTimer -= 0.05f;
            if (_amountButtonTimer <= _timerStart && _amountButtonTimer > _timerDec)
            {
                value++;
            }
            else if (_amountButtonTimer <= _timerDec && _amountButtonTimer > 0)
            {
                value = value - value % (selectedResource.Resource.BaseMarketAmount / 10) + selectedResource.Resource.BaseMarketAmount / 10;
            }
            else if (_amountButtonTimer <= 0)
            {
                value = value - value % selectedResource.Resource.BaseMarketAmount + selectedResource.Resource.BaseMarketAmount;
            }
            OnAmountChanged(value);
        }
        else if (!_amountLess && _amountButtonTimer < 4.9f)
        {
            _amountButtonTimer = 5f;
        }

        // The buy button stays enabled only while cash is strictly greater than amount × last
        // price. Text that does not parse leaves value at 0, so the price is 0.
        if (BuyBtn.gameObject.activeSelf)
        {
            if (selectedResource != null && selectedResource.Resource != null)
            {
                float value;
                float.TryParse(AmountInput.text, NumberStyles.Float | NumberStyles.AllowThousands, GameManager.NumberFormatter, out value);
                float pricePerResource = MarketManager.Instance.GetPrices(selectedResource.Resource).LastPrice;
                float price = pricePerResource * value;
                bool buyAble = GameManager.Wallet.Cash > price;
                BuyBtn.interactable = buyAble;
            }
        }
        
        base.Update();
    }

    private IEnumerator StartedCoroutine()
    {
        // The operation panel shows only when a row is selected or in market mode; the tabs stay
        // dimmed until the list is built.
        OperationPanel.gameObject.SetActive(selectedResource != null || Mode == 2);
        InteractiveObject(false);
        yield return new WaitForEndOfFrame();
        // The graphs helper is created without a parent, outside this modal's hierarchy, and only
        // once; OnDestroy destroys it.
        if (_graphsHelper == null)
        {
            var graphsHelperObj = Instantiate(GraphsHelperPrefab);
            _graphsHelper = graphsHelperObj.GetComponent<GraphsHelper2>();
        }
        yield return new WaitForEndOfFrame();
        InitControls();
    }

    void EnhanceListItem(int index, Resource resource, Action<StoredResource> action, bool showAmunt = true)
    {
        // Catalogue resources have no stock, so they are wrapped with an amount of 1e9. This gets
        // them past the zero check below, and the row is drawn without an amount.
        EnhanceListItem(index, new StoredResource(resource, 1000000000f), action, showAmunt);
    }

    void EnhanceListItem(int index, StoredResource resource, Action<StoredResource> action, bool showAmunt = true)
    {
        // Entries whose amount rounds down to 0, such as 0.7, get no row.
        if (Mathf.FloorToInt(resource.Amount) == 0)
            return;

        resourceListItemPool.Add(ResourceListItem.Instantiate(ResourcesContainer, resource, action, showAmunt));

    }

    private void InitControls()
    {
        // Clearing loadingList is the last thing InitControlsCoroutine does, so calls made while a
        // build is running are dropped.
        if (!loadingList)
        {
            loadingList = true;
                StartCoroutine(InitControlsCoroutine());
        }
    }
    IEnumerator WarehouseCoroutine()
    {
        while (true)
        {
            RefreshWarehouse();
            // Uses realtime seconds, so the refresh keeps its pace whatever the game's time scale
            // is.
            yield return new WaitForSecondsRealtime(2);
        }
    }

    /// <summary>
    /// Maps the dropdown index to a type test: 0 accepts everything, 1 to 6 each accept one
    /// resource class, and any other index accepts nothing. UpdateSellListCoroutine uses it to
    /// filter warehouse stock.
    /// </summary>
    public bool GetResourceFiltrType(Resource res)
    {
        switch (Filter.value)
        {
            case 0:
                return true;
            case 1:
                if (res is SeedResource)
                    return true;
                break;
            case 2:
                if (res is FoliageResource)
                    return true;
                break;
            case 3:
                if (res is AnimalResource)
                    return true;
                break;
            case 4:
                if (res is ChemicalResource)
                    return true;
                break;
            case 5:
                if (res is ProductionResource)
                    return true;
                break;
            case 6:
                if (res is OtherResource)
                    return true;
                break;
            default:
                return false;
        }

        return false;
    }

    public void UpdateSellList()
    {
        // The coroutine exits at once unless the modal is in sell mode.
        StartCoroutine(UpdateSellListCoroutine());
    }

    public void ResourcesContainerPixelPerfect(bool bIsPixelPerfect)
    {
        // A Canvas is added to the container when it has none, so the pixel-perfect override
        // applies only to that part of the hierarchy.
        Canvas canvasComponent = ResourcesContainer.GetComponent<Canvas>();
        if (canvasComponent == null)
            canvasComponent = ResourcesContainer.gameObject.AddComponent<Canvas>();
        canvasComponent.overridePixelPerfect = true;
        canvasComponent.pixelPerfect = bIsPixelPerfect;
    }

    
    /// <summary>
    /// Rebuilds the resource list for the current Mode, filter and search text. Rows are added a
    /// few per frame and the tabs stay disabled until the end, then the row picked by
    /// sotredViewResource, or else the first row, is selected.
    /// </summary>
    private IEnumerator InitControlsCoroutine()
    {
        // Existing rows are returned to their pool before new ones are made.
        for (int i = 0; i < resourceListItemPool.Count; i++)
            resourceListItemPool[i].Return();

        resourceListItemPool.Clear();

        // Removing the compare tiles also redraws the graph with an empty list.
        if (_compareList != null && _compareList.Count > 0)
        {
            ClearResourceCompareAll();
        }

        yield return new WaitForEndOfFrame();
        OperationPanel.gameObject.SetActive(selectedResource != null || Mode == 2);
        ResoruceScrollbar.value = 1f;
        int index = 0;
        // Buy mode lists catalogue resources.
        if (Mode == 0)
        {
            OverallPrice.transform.parent.gameObject.SetActive(true);
            InteractiveObject(false);

            int numberOfClickedItem = 0;

            Resource[] sortedResource = null;

            // The dropdown picks the source array. Case 4 also takes fertilizers, and Union drops
            // duplicates. The default case appends all seven arrays one after another.
            switch (Filter.value)
            {
                case 1:
                    sortedResource = GameManager.SeedResources;
                    break;
                case 2:
                    sortedResource = GameManager.FoliageResources;
                    break;
                case 3:
                    sortedResource = GameManager.AnimalResources;
                    break;
                case 4:
                    sortedResource = GameManager.ChemicalResources.Union<Resource>(GameManager.FertilizingResources).ToArray();
                    break;
                case 5:
                    sortedResource = GameManager.ProductionResources;
                    break;
                case 6:
                    sortedResource = GameManager.OtherResources;
                    break;
                default:
                    List<Resource> unionRes = new List<Resource>();
                    unionRes.AddRange(GameManager.SeedResources);
                    unionRes.AddRange(GameManager.ChemicalResources);
                    unionRes.AddRange(GameManager.FertilizingResources);
                    unionRes.AddRange(GameManager.OtherResources);
                    unionRes.AddRange(GameManager.FoliageResources);
                    unionRes.AddRange(GameManager.AnimalResources);
                    unionRes.AddRange(GameManager.ProductionResources);
                    sortedResource = unionRes.ToArray();
                    break;
            }

            // Hidden resources, resources the scenario does not allow buying, and names that do
            // not contain the search text (ignoring case) are skipped. The coroutine yields on
            // every even source index i, whether or not a row was added, so long lists are spread
            // over frames.
            for (int i = 0; i < sortedResource.Count(); i++)
            {
                var item = sortedResource[i];
                if (!item.VisibleInMarket)
                    continue;
                {
                        if (!Scenerio.CanBuyResource(item.DisplayName))
                            continue;

                        if (!item.LocalizedName.ToLower().Contains(SearchInput.text.ToLower()))
                            continue;

                        EnhanceListItem(index, item, ResourceBuyClick, false);
                        index++;
                        if (i % 2 == 0)
                            yield return null;     
				}
				
				// Reached only right after a row is added, so index == 1 means the first visible
				// row. With no preset resource, that row is selected automatically.
				if (index == 1 && sotredViewResource == null)
				{
					ResourceBuyClick(new StoredResource(item, 1));
					BuySellPanel.gameObject.SetActive(true);

                    // int.TryParse gives 0 for text with decimals or group separators. The
                    // warehouse check then decides whether the buy panel or the build panel is
                    // shown.
                    int value = 0;
                    int.TryParse(AmountInput.text, out value);
                    if (LogisticManager.Instance.CheckWarehouseForStoredResource(new StoredResource(item, value)))
                    {
                        BuyPanel.SetActive(true);
                        BuildPanel.SetActive(false);
                    }
                    else
                    {
                        BuyPanel.SetActive(false);
                        BuildPanel.SetActive(true);
                    }
                }
				else if (sotredViewResource != null)
				{
					Resource res = item;
					if (sotredViewResource.Resource == res)
					{
						numberOfClickedItem = index;
						ResourceBuyClick(sotredViewResource);
						BuySellPanel.gameObject.SetActive(true);
						sotredViewResource = null;
					}
				}
            }

			// Scrolls toward the preset row, for example the 10th of 40 children gives 1 - 10 ×
			// (1/40) = 0.75.
			if(numberOfClickedItem > 0)
			{
				var btxPerElement = 1.0f / ResourcesContainer.childCount;
				ResoruceScrollbar.value = Mathf.Clamp01(1.0f - (numberOfClickedItem * btxPerElement));
			}

            // Tabs are enabled again and only the buy-mode buttons and panels are shown.
            InteractiveObject(true);
            BuyBtn.gameObject.SetActive(true);
            SellBtn.gameObject.SetActive(false);
            TradeButton.gameObject.SetActive(false);
            CompareGrid.gameObject.SetActive(false);
            BuySellPanel.gameObject.SetActive(true);
        }

        else if (Mode == 2)
        {
            OverallPrice.transform.parent.gameObject.SetActive(false);
            InteractiveObject(false);

            for (int i = 0; i < GameManager.AllResources.Count; i++)
            {
                var res = GameManager.AllResources[i];

                // Animals as resources are never listed here, and only OtherResource items have
                // their VisibleInMarket flag checked.
                if (res is AnimalAsResource)
                    continue;

                if (res is OtherResource && !(res as OtherResource).VisibleInMarket)
                    continue;

                if (!res.LocalizedName.ToLower().Contains(SearchInput.text.ToLower()))
                    continue;

                switch (Filter.value)
                {
                    case 1:
                        if (!(res is SeedResource))
                            continue;
                        break;
                    case 2:
                        if (!(res is FoliageResource))
                            continue;
                        break;
                    case 3:
                        if (!(res is AnimalResource))
                            continue;
                        break;
                    case 4:
                        if (!(res is ChemicalResource))
                            continue;
                        break;
                    case 5:
                        if (!(res is ProductionResource))
                            continue;
                        break;
                    case 6:
                        if (!(res is OtherResource))
                            continue;
                        break;
                    default:
                                break;
                }

                // Clicking a row here adds it to the comparison instead of selecting it.
                EnhanceListItem(index, res, ResourceShowMarketClick, false);
                index++;
                if (i % 2 == 0)
                    yield return null;
            }
            InteractiveObject(true);
            BuyBtn.gameObject.SetActive(false);
            TradeButton.gameObject.SetActive(false);
            SellBtn.gameObject.SetActive(false);
            CompareGrid.gameObject.SetActive(true);
            BuySellPanel.gameObject.SetActive(false);

            // The compare grid is emptied again after the rows are built; _compareList was already
            // cleared at the start of the rebuild.
            MonoBehaviourHelpers.RemoveAllChilds(CompareGrid);
        }
        else // Sell
        {
            OverallPrice.transform.parent.gameObject.SetActive(true);
            InteractiveObject(false);
            yield return new WaitForEndOfFrame();
            var resources = LogisticManager.Instance.GetWarehouseResources(true)
                .Where(item => Mathf.FloorToInt(item.Amount) > 0).ToArray();

            int numberOfClickedItem = 0;
            List<StoredResource> resFiltered = new List<StoredResource>();
            for (int i = 0; i < resources.Length; i++)
            {
                var res = resources[i];
                if (!(res.Resource is FoliageResource))//handling only foliage resource in first order
                    continue;

                switch (Filter.value)
                {
                    case 1:
                        if (!(res.Resource is SeedResource))
                            continue;
                        break;
                    case 2:
                        if (!(res.Resource is FoliageResource))
                            continue;
                        break;
                    case 3:
                        if (!(res.Resource is AnimalResource))
                            continue;
                        break;
                    case 4:
                        if (!(res.Resource is ChemicalResource))
                            continue;
                        break;
                    case 5:
                        if (!(res.Resource is ProductionResource))
                            continue;
                        break;
                    case 6:
                        if (!(res.Resource is OtherResource))
                            continue;
                        break;
                    default:
                        break;
                }

                resFiltered.Add(res);
            }

            for (int i = 0; i < resources.Length; i++)
            {
                var res = resources[i];

                if (!(res.Resource is AnimalResource) && !(res.Resource is ProductionResource))
                    continue;

                switch (Filter.value)
                {
                    case 1:
                        if (!(res.Resource is SeedResource))
                            continue;
                        break;
                    case 2:
                        if (!(res.Resource is FoliageResource))
                            continue;
                        break;
                    case 3:
                        if (!(res.Resource is AnimalResource))
                            continue;
                        break;
                    case 4:
                        if (!(res.Resource is ChemicalResource))
                            continue;
                        break;
                    case 5:
                        if (!(res.Resource is ProductionResource))
                            continue;
                        break;
                    case 6:
                        if (!(res.Resource is OtherResource))
                            continue;
                        break;
                    default:
                        break;
                }

                resFiltered.Add(res);
            }

            for (int i = 0; i < resources.Length; i++)
            {
                var res = resources[i];

                if (res.Resource is AnimalResource || res.Resource is ProductionResource || res.Resource is FoliageResource)
                    continue;

                switch (Filter.value)
                {
                    case 1:
                        if (!(res.Resource is SeedResource))
                            continue;
                        break;
                    case 2:
                        if (!(res.Resource is FoliageResource))
                            continue;
                        break;
                    case 3:
                        if (!(res.Resource is AnimalResource))
                            continue;
                        break;
                    case 4:
                        if (!(res.Resource is ChemicalResource))
                            continue;
                        break;
                    case 5:
                        if (!(res.Resource is ProductionResource))
                            continue;
                        break;
                    case 6:
                        if (!(res.Resource is OtherResource))
                            continue;
                        break;
                    default:
                        break;
                }

                resFiltered.Add(res);
            }

            // The search text is applied only at this stage. The coroutine waits for the end of a
            // frame after each entry, so rows appear one by one.
            for (int i = 0; i < resFiltered.Count; i++)
            {
                var res = resFiltered[i];
                if (!res.Resource.LocalizedName.ToLower().Contains(SearchInput.text.ToLower()))
                    continue;

                if (Mathf.FloorToInt(res.Amount) != 0)
                {
                    EnhanceListItem(index, res, ResourceBuyClick, true);
                    index++;
                }
                yield return new WaitForEndOfFrame();
                // As in buy mode, the first row added is selected when no resource was preset.
                if (index == 1 && sotredViewResource == null)
                {
                    ResourceBuyClick(res);
                    BuySellPanel.gameObject.SetActive(true);
                }
                else if (sotredViewResource != null)
                {
                    // Here the whole StoredResource is compared with ==, while the buy branch
                    // compares only the Resource.
                    StoredResource sr = res;
                    if (sotredViewResource == sr)
                    {
                        numberOfClickedItem = index;
                        ResourceBuyClick(res);
                        BuySellPanel.gameObject.SetActive(true);
						sotredViewResource = null;
                    }
                }
                if (i % 2 == 0)
                    yield return null;
                
            }

			if(numberOfClickedItem > 0)
			{
				var btxPerElement = 1.0f / ResourcesContainer.childCount;
				ResoruceScrollbar.value = Mathf.Clamp01(1.0f - (numberOfClickedItem * btxPerElement));
			}

            InteractiveObject(true);

            BuyBtn.gameObject.SetActive(false);
            TradeButton.gameObject.SetActive(true);
            SellBtn.gameObject.SetActive(true);
            CompareGrid.gameObject.SetActive(false);
            BuySellPanel.gameObject.SetActive(true);
        }

		// Rows left over past the last index written are returned. RemoveAt shifts the list, so i
		// stays the same on each pass.
		yield return new WaitForEndOfFrame();

        for (int i = index; i < resourceListItemPool.Count; )
        {
            resourceListItemPool[i].Return();
            resourceListItemPool.RemoveAt(i);
        }

        // The flag is cleared before the warehouse texts refresh, so a new InitControls can start
        // from here on.
        loadingList = false;

        RefreshWarehouse();
    }

    /// <summary>
    /// Updates the sell list in place after stock changes, without a rebuild. Rows matched by
    /// DisplayName get their new amounts, and rows with no warehouse stock left are destroyed and
    /// removed from the pool.
    /// </summary>
    private IEnumerator UpdateSellListCoroutine()
    {
        if (Mode != 1)
            yield break;

        // Waits for any earlier run to finish, then claims the flag until this run ends.
        yield return new WaitUntil(() => !_updatingSellList);
        _updatingSellList = true;

        OverallPrice.transform.parent.gameObject.SetActive(true);
        InteractiveObject(false);
        var resources = LogisticManager.Instance.GetWarehouseResources(true)
               .Where(item => Mathf.FloorToInt(item.Amount) > 0 && GetResourceFiltrType(item.Resource)).ToArray();

        var listItem = ResourcesContainer.GetComponentsInChildren<ResourceListItem>();
        var changeItem = -1;
        for (int i = 0; i < listItem.Length; i++)
        {
            bool removeItem = true;
            for (int j = 0; j < resources.Length; j++)
                if (listItem[i].Resource.Resource.DisplayName ==  resources[j].Resource.DisplayName && listItem[i].Resource.Resource.DisplayName == resources[j].Resource.DisplayName)
                {
                    listItem[i].UpdateAmount(resources[j].Amount);
                    if (resources[j].Amount > 0)
                        removeItem = false;
                }
            // A row is removed when no warehouse entry with the same name has a positive amount.
            if (removeItem)
            {
                Destroy(listItem[i].gameObject);
                resourceListItemPool.Remove(listItem[i]);
                changeItem = i;
                yield return null;
            }
        }

      
        // When nothing is left the operation panel is hidden. Otherwise, after a removal,
        // resources[changeItem - 1] is selected, where changeItem is the list position of the last
        // removed row; for example, removing the row at position 3 selects resources[2]. Position
        // 0 keeps the current selection. The amount is then reset to one BaseMarketAmount.
        if (resources.Length == 0)
        {
            OperationPanel.gameObject.SetActive(false);
        }
        else if (changeItem >= 0)
        {
            StoredResource res;
            if (changeItem > 0)
                res = resources[changeItem - 1];
            else
                res = selectedResource;

            ResourceBuyClick(res);
            if (res != null && res.Resource != null)
                OnAmountChanged(res.Resource.BaseMarketAmount, true);
        }

        InteractiveObject(true);
        yield return null;

        _updatingSellList = false;
    }

    /// <summary>
    /// Selects a resource in the buy or sell list. It sets the price line, resets the amount to "0"
    /// and lets AmountMore raise it to one BaseMarketAmount (0 - 0 + 100 = 100 when the base is
    /// 100). It then picks the buy or build panel, refreshes the warehouse texts and graph, and
    /// labels the trade button.
    /// </summary>
    void ResourceBuyClick(StoredResource resource)
    {
        OperationPanel.gameObject.SetActive(true);
        selectedResource = resource;
        if (resource != null)
        {
            MarketManager.Prices prices = MarketManager.Instance.GetPrices(selectedResource.Resource);
            SelectedPrice.text = string.Format(LocalizationManager.GetTermTranslation("CurrentPrice"), prices == null ? "0" : prices.LastPrice.ToString("0.00", GameManager.NumberFormatter));
            AmountInput.text = "0";
            SelectedIcon.sprite = resource.Resource.Sprite;
            SelectedName.text = resource.Resource.LocalizedName;
        }

        AmountMore();

        // In sell mode the buy panel is always shown; in buy mode it is shown only when the
        // warehouse check passes.
        if (LogisticManager.Instance.CheckWarehouseForStoredResource(resource) || Mode == 1)
        {
            BuyPanel.SetActive(true);
            BuildPanel.SetActive(false);
        }
        else
        {
            BuyPanel.SetActive(false);
            if (BuildPanel != null)
                BuildPanel.SetActive(true);
        }

        RefreshWarehouse();
        if (resource != null)
            DrawResourcesGraph(resource.Resource);

        Text tradeButtonText = TradeButton.GetComponentInChildren<Text>(true);
        float tradeAmount = 0;
        if (resource != null && resource.Resource != null)
            tradeAmount = LogisticManager.Instance.GetAutotradeAmount(resource.Resource);
        // An autotrade amount of Int32.MaxValue is shown as the infinity sign.
        tradeButtonText.text = LocalizationManager.GetTermTranslation("BUTTON.Trade") + ": " + (tradeAmount != Int32.MaxValue ? tradeAmount.ToString() : "∞");
    }

    /// <summary>
    /// Adds a resource to the comparison: up to four, without duplicates, and never while the tabs
    /// are disabled by a running rebuild. Each tile gets the next colour, and the graph is redrawn
    /// for all compared resources.
    /// </summary>
    void ResourceShowMarketClick(StoredResource resource)
    {
        if (_compareList.Count >= 4)
            return;

        foreach (var item in _compareList)
        {
            if(item.Resource.Resource == resource.Resource)
                return;
        }

        if (!BuyTab.interactable)
            return;

        if (_compareList.Count >= Colors.Length)
        {
            ClearResourceCompare(_compareList[_compareList.Count - 1].Resource); //remove last
        }

        _compareList.Add(ResourceListItem.InstantiateRectangleWithBorder(CompareGrid, new StoredResource(resource.Resource, 1000000000f), ClearResourceCompare, Colors[_compareList.Count]));
        DrawResourcesGraph(_compareList.Select(item => item.Resource.Resource).ToList());

        Text tradeButtonText = TradeButton.GetComponentInChildren<Text>();
        float tradeAmount = 0;
        if (resource != null && resource.Resource != null)
            tradeAmount = LogisticManager.Instance.GetAutotradeAmount(resource.Resource);
        tradeButtonText.text = LocalizationManager.GetTermTranslation("BUTTON.Trade") + ": " + (tradeAmount != Int32.MaxValue ? tradeAmount.ToString() : "∞");
    }

    /// <summary>
    /// Empties the grid and the list, then redraws the graph with no series.
    /// </summary>
    void ClearResourceCompareAll()
    {
        MonoBehaviourHelpers.RemoveAllChilds(CompareGrid);
        _compareList.Clear();
        DrawResourcesGraph(_compareList.Select(item => item.Resource.Resource).ToList());
    }

    /// <summary>
    /// Removes one resource, then rebuilds every remaining tile so colours follow position again.
    /// For example, removing the second of three leaves two tiles coloured Colors[0] and Colors[1],
    /// matching their graph lines.
    /// </summary>
    void ClearResourceCompare(StoredResource resource)
    {
        for (int i = 0; i < _compareList.Count; i++)
        {
            if (_compareList[i].Resource.Resource == resource.Resource)
            {
                Destroy(_compareList[i]);
                _compareList.RemoveAt(i);
            }
        }
        var tempList = _compareList.Select(item => item.Resource).Where(item => item.Resource != resource.Resource).ToList();
        _compareList.Clear();
        MonoBehaviourHelpers.RemoveAllChilds(CompareGrid);
        foreach (var item in tempList)
            _compareList.Add(ResourceListItem.InstantiateRectangleWithBorder(CompareGrid, item, ClearResourceCompare, Colors[_compareList.Count]));
        DrawResourcesGraph(_compareList.Select(item => item.Resource.Resource).ToList());
    }

    /// <summary>
    /// Each tab, the filter and BuyPanel must carry a CanvasGroup. When disabled they fade to 0.15
    /// alpha, and BuyPanel stops receiving clicks.
    /// </summary>
    public void InteractiveObject(bool enable)
    {
        if (enable)
        {
            BuyTab.interactable = true;
            BuyTab.GetComponent<CanvasGroup>().alpha = 1;
            SellTab.interactable = true;
            SellTab.GetComponent<CanvasGroup>().alpha = 1;
            MarketTab.interactable = true;
            MarketTab.GetComponent<CanvasGroup>().alpha = 1;
            Filter.interactable = true;
            Filter.GetComponent<CanvasGroup>().alpha = 1;            
            BuyPanel.GetComponent<CanvasGroup>().alpha = 1;
            BuyPanel.GetComponent<CanvasGroup>().blocksRaycasts = true;
        }
        else
        {
            BuyTab.interactable = false;
            BuyTab.GetComponent<CanvasGroup>().alpha = 0.15f;
            SellTab.interactable = false;
            SellTab.GetComponent<CanvasGroup>().alpha = 0.15f;
            MarketTab.interactable = false;
            MarketTab.GetComponent<CanvasGroup>().alpha = 0.15f;
            Filter.interactable = false;
            Filter.GetComponent<CanvasGroup>().alpha = 0.15f;
            BuyPanel.GetComponent<CanvasGroup>().alpha = 0.15f;
            BuyPanel.GetComponent<CanvasGroup>().blocksRaycasts = false;
        }
    }

    public void AmountLess()
    {
       
    }

    /// <summary>
    /// First step on press: a fractional value is floored (3.6 gives 3) and a whole value is
    /// reduced by 1 (4 gives 3), never below 1. Writing the text passes the value through the
    /// AmountInput listener.
    /// </summary>
    public void AmountLessPointerDown()
    {
		_amountLess = true;

		float value = float.Parse(AmountInput.text, GameManager.NumberFormatter);
		if (value % 1f > 0)
			value = Mathf.Floor(value);
		else
			value = value - 1;


		value = Mathf.Max(1.0f, value);
		AmountInput.text = value.ToString();

	}

    public void AmountLessPointerUp()
    {
        _amountLess = false;
    }

    /// <summary>
    /// Adds 1 at once; if the button is held, Update repeats the step after the timer delay.
    /// </summary>
    public void AmountMorePointerDown()
    {
        _amountMore = true;

        float value = float.Parse(AmountInput.text, GameManager.NumberFormatter);
        value++;
        OnAmountChanged(value);
    }

    public void AmountMorePointerUp()
    {
        _amountMore = false;
    }

    /// <summary>
    /// Rounds the amount up to the next multiple of BaseMarketAmount, always adding at least one
    /// step. With base 100, 250 gives 300 and 300 gives 400. The warehouse is then asked whether
    /// the result can be bought.
    /// </summary>
    public void AmountMore()
    {
        if (selectedResource == null || selectedResource.Resource == null)
            return;

        float val = float.Parse(AmountInput.text, GameManager.NumberFormatter);
        val = val - val % selectedResource.Resource.BaseMarketAmount + selectedResource.Resource.BaseMarketAmount;
        OnAmountChanged(val);

        LogisticManager.Instance.CheckBuyBuildOption(new StoredResource(selectedResource.Resource, val));
    }

    public void OnAmountChangeInput()
    {
        float amountF = 0;
        // Text that does not parse is passed on as 0.
        bool res = float.TryParse(AmountInput.text, NumberStyles.Float | NumberStyles.AllowThousands, GameManager.NumberFormatter, out amountF);
        OnAmountChanged(amountF, false);
    }

    /// <summary>
    /// Clamps a requested amount and writes it to AmountInput. In sell mode the limit is warehouse
    /// stock; in buy mode it is free storage and what cash can pay for. The result is never
    /// negative, and the overall price is updated.
    /// </summary>
    public void OnAmountChanged(float value, bool force = false)
    {
        // Returns early without force when the field already shows value.ToString(), which stops
        // the loop when writing the text calls this method again.
        if (AmountInput.text == value.ToString() && !force)
            return;

        float amountF = value;

        float pricePerResource = MarketManager.Instance.GetPrices(selectedResource.Resource).LastPrice;
        float maxResourcePurchase = amountF;
        if (SellTab.isOn)
        {
            maxResourcePurchase = Mathf.Min(maxResourcePurchase, LogisticManager.Instance.GetResourceAmountInWarehouse(selectedResource));
        }
        else
        {
            // Example: asking for 500 with 300 places free, 1000 cash and a price of 5 is capped
            // at 200. With no free place the build panel replaces the buy panel.
            float maxResourcePlace = LogisticManager.Instance.GetMaxAvailablePlace(selectedResource.Resource);
            float maxResourceCash = GameManager.Wallet.Cash / pricePerResource;
            if(maxResourcePlace == 0)
            {
                BuyPanel.SetActive(false);
                BuildPanel.SetActive(true);
            }
            maxResourcePurchase = Mathf.Min(maxResourcePurchase, maxResourcePlace, maxResourceCash);
        }

        maxResourcePurchase = Mathf.Max(maxResourcePurchase, 0);

        string text = AmountInput.text;
        // Fractional amounts keep two decimals with group separators unless the unit is a count
        // (UnityOfMeasure.Amount); otherwise the value is rounded down to a whole number.
        if (maxResourcePurchase % 1 > 0 && selectedResource.Resource.Unit != UnityOfMeasure.Amount)
            text = maxResourcePurchase.ToString("#,0.00", GameManager.NumberFormatter);
        else
            text = Mathf.Floor(maxResourcePurchase).ToString("0");

        if (AmountInput.text != text)
        {
            bool update = true;
            // Text that already parses to the same number is left as the user typed it.
            if (maxResourcePurchase % 1 > 0 && selectedResource.Resource.Unit != UnityOfMeasure.Amount)
            {
                double inputT = double.Parse(AmountInput.text, GameManager.NumberFormatter);
                double newT = double.Parse(text, GameManager.NumberFormatter);
                if (inputT == newT)
                    update = false;
            }
            if(update)
                AmountInput.text = text;
        }

        RefreshPrice();
    }

    /// <summary>
    /// Fills in the largest useful amount. Buy mode takes the lower of free place (0 counts as 1)
    /// and affordable units. Sell mode takes the larger of the current value and warehouse stock,
    /// and OnAmountChanged then limits that to stock. In market mode the current value is kept.
    /// </summary>
    public void OnMaxButton()
    {
        float val = float.Parse(AmountInput.text, GameManager.NumberFormatter);

        float pricePerResource = MarketManager.Instance.GetPrices(selectedResource.Resource).LastPrice;
        if (Mode == 0)
        {
            float maxResourcePlace = LogisticManager.Instance.GetMaxAvailablePlace(selectedResource.Resource);
            float maxResourceCash = GameManager.Wallet.Cash / pricePerResource;
            if (maxResourcePlace == 0)
                maxResourcePlace = 1;
            val = Mathf.Min(maxResourcePlace, maxResourceCash);
        }
        else if (Mode == 1)
        {
            val = Mathf.Max(val, LogisticManager.Instance.GetResourceAmountInWarehouse(selectedResource));
        }

        val = Mathf.Max(val, 0);

        AmountInput.text = val.ToString(GameManager.NumberFormatter);
        OnAmountChanged(val, true);
    }

    /// <summary>
    /// Fills the stock and in-delivery lines for the selection; the delivery line is hidden on the
    /// sell tab. Growth time is shown only for seeds. Efficiency is the per-square-metre amount ×
    /// 10000, rounded to 2 decimals; the chemical and fertilizer checks run after the seed check
    /// and overwrite it when they match.
    /// </summary>
    void RefreshWarehouse()
    {
        if (selectedResource != null)
        {
            CurrentState.text = string.Format(LocalizationManager.GetTermTranslation("CurrentWarehouseState"), selectedResource.Resource.AmountWithMeasure(LogisticManager.Instance.GetResourceAmountInWarehouse(selectedResource)));
            CurrentStateInStore.text = string.Format(LocalizationManager.GetTermTranslation("CurrentInDeliverState"), selectedResource.Resource.AmountWithMeasure(LogisticManager.Instance.GetResourceAmountInDeliver(selectedResource.Resource)));

            if (SellTab.isOn)
            {
                CurrentStateInStore.gameObject.SetActive(false);
            }
            else
            {
                CurrentStateInStore.gameObject.SetActive(true);
            }

            double efficiency = 0;
            if (selectedResource.Resource is SeedResource)
            {
                efficiency = Math.Round((selectedResource.Resource as SeedResource).SeedAmountPerSqaureMeter * 10000f, 2);
                GrowthTime.text = string.Format(LocalizationManager.GetTermTranslation("GrowthTime"), (selectedResource.Resource as SeedResource).GetGrowthTime());
                GrowthTime.gameObject.SetActive(true);
            }
            else
            {
                GrowthTime.gameObject.SetActive(false);
            }
            if (selectedResource.Resource is ChemicalResource)
            {
                efficiency = Math.Round((selectedResource.Resource as ChemicalResource).AmountPerSquareMeter * 10000f, 2);
            }
            if (selectedResource.Resource is FertilizingResource)
            {
                efficiency = Math.Round((selectedResource.Resource as FertilizingResource).AmountPerSquareMeter * 10000f, 2);
            }
            if (efficiency > 0)
            {
                Efficiency.text = string.Format(LocalizationManager.GetTermTranslation("MarketEfficiency"), selectedResource.Resource.AmountWithMeasure((float)efficiency));
            }
            else
            {
                Efficiency.text = string.Empty;
            }
        }
        
    }

    public void RefreshPrice()
    {
        // Total = last price × amount, shown with no decimals and with group separators.
        float value = float.Parse(AmountInput.text, GameManager.NumberFormatter);
        float pricePerResource = MarketManager.Instance.GetPrices(selectedResource.Resource).LastPrice;
        OverallPrice.text = (pricePerResource * value).ToString("#,0", GameManager.NumberFormatter);

    }

    public void BuyAction()
    {
        var wanted = float.Parse(AmountInput.text, GameManager.NumberFormatter);
        // Buy returns how much was actually bought, and only that amount is charged at the last
        // price.
        float bought = LogisticManager.Instance.Buy(new StoredResource(selectedResource.Resource, wanted));

        if (bought > 0)
        {
            var pricePerResource = MarketManager.Instance.GetPrices(selectedResource.Resource).LastPrice;
            var price = pricePerResource * bought;

            GameManager.Wallet.Pay(selectedResource.Resource.DisplayName, price, wanted);

            RefreshWarehouse();

            // After a purchase the amount is reset to one BaseMarketAmount.
            OnAmountChanged(selectedResource.Resource.BaseMarketAmount, true);
        }
    }

    public void SellAction()
    {
        var wanted = float.Parse(AmountInput.text, GameManager.NumberFormatter);
        var sold = LogisticManager.Instance.Sell(new StoredResource(selectedResource.Resource,
            wanted, selectedResource.ExpireDate), false);

        // The resource's InitialBasePrice is used when the market has no price entry for it.
        var pricePerResource = selectedResource.Resource.InitialBasePrice;
        var prices = MarketManager.Instance.GetPrices(selectedResource.Resource);
        if (prices != null)
        {
            pricePerResource = prices.LastPrice;
        }
        pricePerResource *= sold;

        GameManager.Wallet.Sell(selectedResource.Resource.DisplayName, pricePerResource, sold);

        // Re-clamps the same request against the stock that is left.
        OnAmountChanged(wanted);
    }

    public void MoreAction()
    {
        float wanted = float.Parse(AmountInput.text, GameManager.NumberFormatter);

        LogisticManager.Instance.CheckBuy(new StoredResource(selectedResource.Resource, wanted));
    }

    /// <summary>
    /// Reads the tabs into Mode, clears the selection and graph, stores the filter and rebuilds the
    /// list. The tabs are checked in order, so the market tab wins if more than one is on.
    /// </summary>
    public void OnViewChanged()
    {

        StopCoroutine("DrawResourcesGraphCoroutine");
        if (_graphsHelper != null)
        {
            _graphsHelper.Clear();
        }

        LastFilter = Filter.value;
        selectedResource = null;
        if (SellTab.isOn)
        {
            Mode = 1;
        }

        if (BuyTab.isOn)
        {
            Mode = 0;
        }

        if (MarketTab.isOn)
        {
            BuySellPanel.gameObject.SetActive(false);
            Mode = 2;
        }

        if (!loadingList)
        {
                    InitControls();
        }
    }

    void RefreshResourcesGraph()
    {
        DrawResourcesGraph(GetSelectedResources());
    }

    void DrawResourcesGraph(List<Resource> resources)
    {
        // Only one redraw loop runs at a time; starting a new one stops the old one.
        if (_drawResourcesGraphCoroutine != null)
            StopCoroutine(_drawResourcesGraphCoroutine);
        _drawResourcesGraphCoroutine = StartCoroutine(DrawResourcesGraphCoroutine(resources));
    }

    /// <summary>
    /// Redraws the given resources once per game day. Each series is the last LastDaysCount history
    /// prices at x = 0, 1, 2 and so on; with 120 points and a count of 50, the newest 50 are
    /// plotted at 0 to 49. All series share one y range, from the lowest minimum to the highest
    /// maximum.
    /// </summary>
    IEnumerator DrawResourcesGraphCoroutine(List<Resource> resources)
    {
        while (true)
        {
            if (_graphsHelper != null)
            {
                _graphsHelper.Clear();
            }

            List<List<Vector2>> vector2AllData = new List<List<Vector2>>(resources.Count);
            for (int i = 0; i < resources.Count(); i++)
            {
                var prices = MarketManager.Instance.GetPrices(resources[i]);
                List<Vector2> vector2Data = new List<Vector2>();
                if (prices != null)
                {
                    int index = 0;
                    vector2Data = prices.History.AsEnumerable().Reverse().Take(LastDaysCount).Reverse().ToList().Select(item => new Vector2(index++, item)).ToList();
                }
                vector2AllData.Add(vector2Data);
            }

            var yMinForEach = vector2AllData.Where(item => item.Count > 0).Select(item => item.Min(item2=> item2.y));
            var yMaxForEach = vector2AllData.Where(item => item.Count > 0).Select(item => item.Max(item2 => item2.y));
            // With no data at all the range is 0 to 0.
            float minY = yMinForEach.Any() ? yMinForEach.Min() : 0;
            float maxY = yMaxForEach.Any() ? yMaxForEach.Max() : 0;
            float midY = minY + (maxY - minY) * 0.5f;
            var bounds = new Rect(0, minY, LastDaysCount, maxY - minY);
            // Drawing waits until StartedCoroutine has created the helper.
            yield return new WaitUntil(() => _graphsHelper != null);
            for (int i = 0; i < vector2AllData.Count(); i++)
            {
                // Empty series are skipped, but later series keep index i, so each one still gets
                // its own colour.
                if(vector2AllData[i].Count > 0)
                    _graphsHelper.Create(bounds, vector2AllData[i],
                        Colors[i], 0.5f);
            }
            MinValueText.text = minY.ToString("##0.000");
            MidValueText.text = midY.ToString("##0.000");
            MaxValueText.text = maxY.ToString("##0.000");

            yield return new WaitForSeconds(TimeManager.WaitTimeDay);
        }
    }

    void DrawResourcesGraph(Resource resource)
    {
        List<Resource> l = new List<Resource>();
        l.Add(resource);
        DrawResourcesGraph(l);
    }

    List<Resource> GetSelectedResources()
    {
        return _resourceChoosers.Select(item => item.CurrentResource).ToList();
    }

	/// <summary>
	/// Static way to open the modal. Mode and the preset resource are set before the prefab is
	/// created, so Start and the list build see them. The prefab is loaded from Resources once and
	/// cached.
	/// </summary>
	public static MarketModal Instantiate(StoredResource storedResource, int view = 0)
	{
        if (_prefab == null)
            _prefab = Resources.Load<MarketModal>("HUD/MarketModal");
        Mode = view;
		sotredViewResource = storedResource;
		MarketModal instance = Instantiate<MarketModal>(_prefab, GameManager.UIModelView.Modals.transform);
        instance.Show(null, true, true);
        return instance;
    }
    public void OnDestroy()
    {
        Instance = null;
        UiManager.Instance.UnregisterInput(AmountInput);
        UiManager.Instance.UnregisterInput(SearchInput);
        // Rows go back to their pool, and the graphs helper is destroyed on its own because it
        // does not belong to this object's hierarchy.
        for (int i = 0; i < resourceListItemPool.Count; i++)
            resourceListItemPool[i].Return();
        if (_graphsHelper != null)
            Destroy(_graphsHelper.gameObject);
    }
    
}
