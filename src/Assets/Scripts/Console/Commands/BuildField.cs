/*
 * Builds and runs the in-game build menu. Start clones one filter toggle per BuildingGroup.
 * Refresh sorts GameManager.Buildings into six lists keyed by lowercase group type. Turning a
 * filter on slides in that group's buildings, with their price and buildability worked out per
 * entry. The build and roads toggles, the keyboard shortcuts and the modal buttons all go through
 * Clear first, which resets any other active mode. _filterMaskAnimation is set while a list slides
 * in, and most actions return early while it is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Buildings;
using Assets.Scripts.Selectors;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Inspector entry for one filter group. Type names the filter GameObject and must lowercase to one
/// of the keys Refresh builds.
/// </summary>
[Serializable]
public class BuildingGroup
{
    public string Type;
    public Sprite Sprite;
}

public class ActionsMenu : MonoBehaviour
{
    /// <summary>
    /// Inactive template for one building entry, taken from BuildingsList's first child in Start
    /// and cloned per building by EnhanceBuildingsList.
    /// </summary>
    private GameObject _buildingBuildPrefab;

    #region General stuff

    public UiLogic UI;

    /// <summary>
    /// Set in Awake, so it holds whichever ActionsMenu awoke last.
    /// </summary>
    public static ActionsMenu Instance { get; private set; }

    public void Awake()
    {
        Instance = this;
    }

    public BuildingGroup[] BuildingGroups;
    public Sprite[] BuildingGroupsHover;

    public Transform buldingsFilter;
    public Transform BuildingsList;

    /// <summary>
    /// Building lists keyed by lowercase group type. Rebuilt by Refresh and read by
    /// ShowBuildingsList.
    /// </summary>
    private Dictionary<string, List<Building>> _buildingsLists;
    private List<Toggle> _filterToggles;
    /// <summary>
    /// True while ShowBuildingsList is between clearing and re-filling the list. Most public
    /// actions and shortcuts return early while it is true.
    /// </summary>
    private bool _filterMaskAnimation;
    /// <summary>
    /// Lowercase type of the filter that is currently on, or null. HideBuildingsList reopens this
    /// list when its slide-out ends without an onEnd callback.
    /// </summary>
    private string _lastBuildingsList;

    public static int MinFieldSize = 10;

    public void Start()
    {
        _filterToggles = new List<Toggle>();

        // The first child of the filter container is the template for every group toggle. It is
        // cloned per group and then destroyed once the loop ends.
        Transform _firstBuildingList = buldingsFilter.transform.GetChild(0);
        GameObject _buildingListPrefab = _firstBuildingList.gameObject;

        // BuildingsGroupsHover is indexed in step with BuildingGroups, so it needs at least as
        // many sprites.
        for (int i = 0; i < BuildingGroups.Length; i++)
        {
            BuildingGroup innerGroup = BuildingGroups[i];
            GameObject newFilter = Instantiate(_buildingListPrefab, buldingsFilter);
            newFilter.name = innerGroup.Type;

            Transform icon = newFilter.transform.Find("Icon");
            icon.GetComponent<Image>().sprite = innerGroup.Sprite;

            Toggle toggle = newFilter.GetComponent<Toggle>();
            Sprite hoverSprite = toggle.spriteState.highlightedSprite;
            _filterToggles.Add(toggle);

            // If a slide-out is still running when a filter turns on, ShowBuildingsList exits at
            // once. HideBuildingsList's end callback then opens _lastBuildingsList, so the group
            // chosen last is the one that appears.
            toggle.onValueChanged.AddListener((bool value) =>
            {
                string type = innerGroup.Type.ToLower();
                if (value)
                {
                    _lastBuildingsList = innerGroup.Type.ToLower();
                    this.StartCoroutine(ShowBuildingsList(type, 0));
                }
                else
                {
                    // The null check stops a second hide when the list is already closed, for
                    // example when BuildActionChanged switches every toggle off after it has
                    // hidden the list itself.
                    if (_lastBuildingsList != null)
                    {
                        _lastBuildingsList = null;
                        this.HideBuildingsList(null);
                    }
                }
            });

            // SpriteState is a struct, so it is copied, edited and assigned back for the highlight
            // sprite to take effect.
            SpriteState st = toggle.spriteState;
            st.highlightedSprite = BuildingGroupsHover[i];
            toggle.spriteState = st;

            TooltipInvoker tt = newFilter.AddComponent<TooltipInvoker>();
            tt.Text = "TOOLTIP.ACTIONSMENU." + innerGroup.Type;
        }

        EnableRenovateButton(false);

        Destroy(_buildingListPrefab);

        // Taken after the filter loop and kept inactive. Each entry is an active clone of it.
        _buildingBuildPrefab = BuildingsList.GetChild(0).gameObject;
        _buildingBuildPrefab.SetActive(false);

        this.Refresh();

        this.BuildingDescriptionPanel.gameObject.SetActive(false);

        BuildActionButton.onValueChanged.AddListener((bool v) => this.BuildActionChanged(v));
        RoadsActionButton.onValueChanged.AddListener((bool v) => this.RoadsActionChanged(v));


        HoverListener hl1 = road1.GetComponent<HoverListener>();
        // Exit hides the panel only while it still shows this road type. Entering the other road
        // first is therefore not undone by this road's late exit.
        hl1.OnHoverEnter = () =>
        {
            this.RoadDescription.SetData("Paved");
            this.RoadDescription.gameObject.SetActive(true);
        };
        hl1.OnHoverExit = () =>
        {
            if (this.RoadDescription.road == "Paved")
            {
                this.RoadDescription.gameObject.SetActive(false);
            }
        };

        HoverListener hl2 = road2.GetComponent<HoverListener>();
        hl2.OnHoverEnter = () =>
        {
            this.RoadDescription.SetData("Dirt");
            this.RoadDescription.gameObject.SetActive(true);
        };
        hl2.OnHoverExit = () =>
        {
            if (this.RoadDescription.road == "Dirt")
            {
                this.RoadDescription.gameObject.SetActive(false);
            }
        };
    }
    #endregion

    #region Buildings stuff
    public void Refresh()
    {
        // Every call builds a new dictionary, so it picks up changes in GameManager.Buildings. A
        // type listed here with no matching building gets an empty list rather than a missing key.
        _buildingsLists = new Dictionary<string, List<Building>>();
        _buildingsLists.Add("animals", GameManager.Buildings.Where(item => item is AnimalsBuilding || item is ApiaryBuilding).ToList());
        _buildingsLists.Add("garage", GameManager.Buildings.Where(item => item is GarageBuilding).ToList());
        // Owners buildings count as people only when their size is None. Misc excludes every
        // OwnersBuilding, so a sized one is in no list.
        _buildingsLists.Add("people", GameManager.Buildings.Where(item => item is StaffBuilding || (item is OwnersBuilding && (item as OwnersBuilding).BuildingSize == BuildingSize.None)).ToList());
        _buildingsLists.Add("production", GameManager.Buildings.Where(item => item is ProductionBuilding).ToList());
        _buildingsLists.Add("warehouse", GameManager.Buildings.Where(item => item is WarehouseBuilding).ToList());
        _buildingsLists.Add("misc", GameManager.Buildings.Where(item => !(item is AnimalsBuilding) && !(item is GarageBuilding) && !(item is StaffBuilding) && !(item is OwnersBuilding) && !(item is ProductionBuilding) && !(item is WarehouseBuilding) && !(item is ApiaryBuilding)).ToList());
    }
    #endregion

    #region Update
    public void Update()
    {
        if (MenuWindow.shown)
            return;

        // Cancel clears the build or roads mode only while one of them is on, and not during a
        // list slide-in.
        if (BuildActionButton.isOn || RoadsActionButton.isOn)
        {
            if (InputExtension.IsCancel)
            {
                if (_filterMaskAnimation)
                    return;

                this.Clear();
            }
        }

        if (!Assets.Scripts.Console.IsVisible && Input.GetKeyDown(KeyCode.F1))
        {
            // This return leaves Update, so the F2 check is also skipped for this frame.
            if (_filterMaskAnimation)
                return;

            NewField();
        }
        if (Input.GetKeyDown(KeyCode.F2))
        {
            if (_filterMaskAnimation)
                return;

            RoadsActionButton.isOn = true;
        }

    }
    #endregion

    #region BuildingsList
    private IEnumerator ShowBuildingsList(string type, float time = 0)
    {
        // A position animation still attached means a slide is in progress, so this call does
        // nothing. HideBuildingsList's end callback covers the reopen.
        if (BuildingsList.GetComponent<UIPositionAnimation>() != null)
        {
            yield break;
        }

        _filterMaskAnimation = true;

        MonoBehaviourHelpers.RemoveAllChilds(BuildingsList.transform, true);



        // Entries hidden from the build menu are dropped, and the rest sort by ascending price.
        IOrderedEnumerable<Building> buildings = _buildingsLists[type].Where(item => item.VisibleInBuildMenu).OrderBy(item => item.GetPrice);

        // OrderBy is stable, so this re-sort puts non-trees before trees and keeps price order
        // within each part. For example, tree 50, bench 100, tree 20 becomes bench 100, tree 20,
        // tree 50.
        if (type == "misc")
            buildings = buildings.OrderBy(item => item is TreeBuilding);

        this.EnhanceBuildingsList(buildings);

        // The wait lets the new entries be laid out before the slide starts. The time argument
        // adds a delay, which is two seconds when ShowBuildingListVoid reopens the list.
        yield return new WaitForEndOfFrame();
        yield return new WaitForSeconds(time);

        AnimationComponent.RemoveAnimation(BuildingsList.gameObject);

        RectTransform rect = BuildingsList.GetComponent<RectTransform>();
        // The list slides up over 0.3 s to a height equal to its own height. HideBuildingsList and
        // HideBuildingListVoid slide it back down to -90.
        Vector2 targetPosition = new Vector2(rect.anchoredPosition.x, rect.sizeDelta.y);
        UIPositionAnimation.AddPositionAnimation(rect, targetPosition, 0.3f, null, AnimationComponent.AnimationType.EaseOut, true, true);

        _filterMaskAnimation = false;
    }

    public void HideBuildingsList(Action onEnd)
    {
        AnimationComponent.RemoveAnimation(BuildingsList.gameObject);

        RectTransform rect = BuildingsList.GetComponent<RectTransform>();
        Vector2 targetPosition = new Vector2(rect.anchoredPosition.x, -90.0f);
        UIPositionAnimation.AddPositionAnimation(rect, targetPosition, 0.2f, () =>
        {
            // Entries are removed only after the slide-out ends. If onEnd is given, it replaces
            // the automatic reopen of _lastBuildingsList.
            MonoBehaviourHelpers.RemoveAllChilds(BuildingsList.transform, true);
            if (onEnd != null)
                onEnd.Invoke();
            else if (_lastBuildingsList != null)
                this.StartCoroutine(ShowBuildingsList(_lastBuildingsList));
        }, AnimationComponent.AnimationType.EaseIn, true, true);
    }
    public void HideBuildingListVoid()
    {
        AnimationComponent.RemoveAnimation(BuildingsList.gameObject);

        RectTransform rect = BuildingsList.GetComponent<RectTransform>();
        Vector2 targetPosition = new Vector2(rect.anchoredPosition.x, -90.0f);
        UIPositionAnimation.AddPositionAnimation(rect, targetPosition, 0.10f, () =>
        {
            // Unlike HideBuildingsList, this keeps the entries and only deactivates the list.
            // ShowBuildingListVoid reactivates it.
            BuildingsList.gameObject.SetActive(false);
        }, AnimationComponent.AnimationType.EaseIn, true, true);
    }
    public void ShowBuildingListVoid()
    {
        BuildingsList.gameObject.SetActive(true);

        if (_lastBuildingsList != null)
            this.StartCoroutine(ShowBuildingsList(_lastBuildingsList, 2));
    }

    private void EnhanceBuildingsList(IEnumerable<Building> buildings)
    {
        if (buildings == null)
            return;

        // Each pass calls Count and ElementAt on the lazy query, so the query is walked again on
        // each pass.
        for (int i = 0; i < buildings.Count(); i++)
        {
            Building building = buildings.ElementAt(i);

            // Affordability is only the first test. Each later check can only clear canBuild,
            // never set it back.
            bool canBuild = building.GetPrice <= GameManager.Wallet.Cash;

            if (building is OwnersBuilding)
            {
                // Only one owners building may exist. Once LogisticManager lists one, every owners
                // building entry is disabled.
                Building existedOwnersBuilding = LogisticManager.Instance.GetBuildings.Where(item => item is OwnersBuilding).FirstOrDefault();
                if (existedOwnersBuilding != null)
                    canBuild = false;
            }


            if (!Scenerio.CanBuild(building.Name))
                canBuild = false;

            if (building.RequiredTraining > 0 && !TrainingsManager.Instance.HasTraining(building.RequiredTraining))
                canBuild = false;

            GameObject buildingPrefab = Instantiate(_buildingBuildPrefab, BuildingsList);
            buildingPrefab.SetActive(true);

            this.SetBuildingButton(buildingPrefab, building, canBuild);

            Button btn = buildingPrefab.GetComponent<Button>();
            // The click starts placement of this building through UiManager, closes modals and
            // turns the build toggle off. BuildActionChanged(false) then hides the filter.
            btn.onClick.AddListener(() =>
            {
                UnitySingleton<Assets.Scripts.Models.UiManager>.Instance.Building(building.gameObject, null, null);
                Modal.CloseAll();
                BuildActionButton.isOn = false;
            });
            btn.interactable = canBuild;


            HoverListener hl = btn.GetComponent<HoverListener>();
            hl.OnHoverEnter = () =>
            {
                this.BuildingDescriptionPanel.SetData(building);
                this.BuildingDescriptionPanel.gameObject.SetActive(true);
            };
            hl.OnHoverExit = () =>
            {
                // The panel is hidden only if it still describes this building. That keeps moving
                // straight onto another entry from blanking the new description.
                if (this.BuildingDescriptionPanel.Building == building)
                {
                    this.BuildingDescriptionPanel.gameObject.SetActive(false);
                }
            };

        }
    }

    private void SetBuildingButton(GameObject buildingGameObject, Building building, bool canBuild)
    {
        Sprite sprite = building.GetIconSmall;
        string buildSizeText = (building.BuildingSize == BuildingSize.None) ? string.Empty : building.BuildingSize.ToString();
        // The "#,0" format gives whole numbers with group separators from
        // GameManager.NumberFormatter, so 12500 shows as 12,500 when the separator is a comma.
        string cashPrice = building.GetPrice.ToString("#,0", GameManager.NumberFormatter);

        Image image = buildingGameObject.transform.Find("Icon").GetComponent<Image>();
        if (sprite != null) image.sprite = sprite;
        // Clearing the material shows the icon plainly. Unbuildable entries keep whatever material
        // the template has.
        if (canBuild) image.material = null;

        Text price = buildingGameObject.transform.Find("Price").GetComponent<Text>();
        price.text = cashPrice;
        if (canBuild)
        {
            price.color = Color.white;
        }
        else
        {
            // A blocked but affordable building gets DisabledTextColor, and only a price above the
            // cash gets NoMoneyTextColor. That tells the player which of the two stopped the
            // build.
            if (building.GetPrice <= GameManager.Wallet.Cash)
                price.color = DisabledTextColor;
            else
                price.color = NoMoneyTextColor;
        }

        Transform size = buildingGameObject.transform.Find("Size");
        if (string.IsNullOrEmpty(buildSizeText))
        {
            // A building with size None gets no size label.
            size.gameObject.SetActive(false);
        }
        else
        {
            size.GetComponent<Text>().text = buildSizeText;
        }
    }


    public Color DisabledTextColor;
    public Color NoMoneyTextColor;

    // Building Description
    public BuildingDescriptionPanel BuildingDescriptionPanel;
    #endregion

    #region ActionsMenu

    /// <summary>
    /// While a list is sliding in, the change is ignored. The toggle itself stays in its new state.
    /// </summary>
    public void BuildActionChanged(bool value)
    {
        if (_filterMaskAnimation)
            return;

        if (value)
        {
            RoadsActionButton.isOn = false;

            UI.DisableDemolish();

            Assets.Selectors.Selector selector = FindObjectOfType<Assets.Selectors.Selector>();
            if (selector != null)
                Destroy(selector.gameObject);

            // The filter bar flips: if the animator is already in the BuildingsFilter state it is
            // hidden, otherwise it is shown.
            if (Animator.GetCurrentAnimatorStateInfo(0).IsName("BuildingsFilter"))
                Animator.SetTrigger("HideBuildingsFilter");
            else
                Animator.SetTrigger("ShowBuildingsFilter");

            UI.DisableDemolish();
        }
        else
        {
            if (_lastBuildingsList != null)
            {
                // If a group list is open, it slides out first, and only then are the filter
                // toggles reset and the bar hidden. Resetting the toggles fires their listeners,
                // which null _lastBuildingsList so nothing reopens.
                this.HideBuildingsList(() =>
                {
                    foreach (Toggle toggle in _filterToggles)
                    {
                        toggle.isOn = false;
                    }
                    Animator.SetTrigger("HideBuildingsFilter");
                });
            }
            else
            {
                Animator.SetTrigger("HideBuildingsFilter");
            }
        }
    }

    public void RoadsActionChanged(bool value)
    {
        if (value)
        {
            // Build and roads modes exclude each other. Turning one on switches the other off
            // through its own handler.
            BuildActionButton.isOn = false;

            UI.DisableDemolish();

            Assets.Selectors.Selector selector = FindObjectOfType<Assets.Selectors.Selector>();
            if (selector != null)
                Destroy(selector.gameObject);

            UI.DisableDemolish();

            Animator.SetTrigger("ShowRoads");
        }
        else
        {
            Animator.SetTrigger("HideRoads");
        }
    }

    public Animator Animator;

    public Toggle BuildActionButton;
    public Toggle RoadsActionButton;
    public Button MachinesMarketActionButton;
    public CanvasGroup CanvasGroup;

    public static int MaxFieldSize01 = 50; //Small
    public static int MaxFieldSize02 = 75; //Medium
    public static int MaxFieldSize03 = 100; //Large
    /// <summary>
    /// The field size limit follows the size of the existing owners building: None gives 50, M
    /// gives 75 and L gives 100. Any other size, or no owners building at all, gives 50.
    /// </summary>
    public static int MaxFieldSize
    {
        get
        {
            Building ownerBuilding = LogisticManager.Instance.GetBuildings.Where(item => item is OwnersBuilding).FirstOrDefault();

            if (ownerBuilding != null)
            {
                if (ownerBuilding.BuildingSize == BuildingSize.None)
                    return MaxFieldSize01;
                else if (ownerBuilding.BuildingSize == BuildingSize.M)
                    return MaxFieldSize02;
                else if (ownerBuilding.BuildingSize == BuildingSize.L)
                    return MaxFieldSize03;
            }

            return MaxFieldSize01;
        }
    }

    public void NewField()
    {
        if (_filterMaskAnimation)
            return;

        this.Clear();

        TerrainGrid tg = TerrainGrid.Instance;
        Vector2 min = new Vector2(ActionsMenu.MinFieldSize, ActionsMenu.MinFieldSize);
        Vector2 max = new Vector2(ActionsMenu.MaxFieldSize, ActionsMenu.MaxFieldSize);

        // The player picks a square area between MinFieldSize and MaxFieldSize. Only when a
        // selection completes is the Field created under UserObjectsRoot and paid for.
        tg.SelectArea(min, max, (bounds, sel) =>
        {
            GameObject field = new GameObject();
            field.name = "Field";
            Assets.Scripts.Field fld = field.AddComponent<Assets.Scripts.Field>();
            field.transform.parent = GameManager.UserObjectsRoot.transform;
            field.transform.position = Vector3.zero;
            fld.Init(bounds);

            // The cost is 5 per unit of ground area, so a 20 by 30 selection costs 5 × 20 × 30 =
            // 3000 under "FieldBuild".
            float cost = 5.0f * bounds.size.x * bounds.size.z;
            GameManager.Wallet.Pay("FieldBuild", cost);

            sel.Finalize();
        });
    }
    #endregion

    #region Roads

    public void Road(string type)
    {
        if (_filterMaskAnimation)
            return;

        this.Clear();

        RoadsManager.Instance.NewRoadSelector(type, null);

        // Turning the roads toggle off runs RoadsActionChanged(false), which hides the road
        // choices while the road selector stays active.
        RoadsActionButton.isOn = false;
    }

    public GameObject road1;
    public GameObject road2;
    public RoadDescription RoadDescription;

    #endregion

    public void ToggleCanvas(bool flag)
    {
        CanvasGroup.interactable = flag;
    }

    #region ButtonActions

    public void Demolish()
    {
        if (_filterMaskAnimation)
            return;

        this.Clear();

        UI.Demolish();
    }

    public void ShowMarketModal()
    {
        if (_filterMaskAnimation)
            return;

        this.Clear();

        MarketModal tempFind = GameManager.UIModelView.Modals.GetComponentInChildren<MarketModal>();
        if (tempFind == null)
        {
            MarketModal.Instantiate(null);
        }
    }

    public void ShowMachinesMarketModal()
    {
        if (_filterMaskAnimation)
            return;

        this.Clear();

        UI.ShowMachinesMarketModal(null);
    }

    public void ShowMachinesMarketModal(string[] types = null, BuildingSize machineSize = BuildingSize.None)
    {
        if (_filterMaskAnimation)
            return;

        this.Clear();

        UI.ShowMachinesMarketModal(types, machineSize);
    }

    public void ShowOwnersBuildingView(int view)
    {
        if (_filterMaskAnimation)
            return;

        this.Clear();

        UI.ShowOwnersBuildingView(view);
    }

    public GameObject RenovateButton;
    public void EnableRenovateButton(bool enable)
    {
        RenovateButton.SetActive(enable);

        RectTransform rt = RenovateButton.transform.parent.GetComponent<RectTransform>();
        // The parent bar is 740 wide and grows by 76 to fit the renovate button, giving 816 when
        // it is shown.
        rt.sizeDelta = new Vector2(740 + (enable ? 76 : 0), 80);

    }

    public void RenovateAction()
    {
        if (_filterMaskAnimation)
            return;

        this.Clear();

        UI.Renovation(true);
    }

    /// <summary>
    /// Runs before most actions so only one mode is active at a time. Setting the toggles to false
    /// fires their change handlers, which hide the filter bar or roads panel.
    /// </summary>
    private void Clear()
    {
        this.BuildActionButton.isOn = false;
        this.RoadsActionButton.isOn = false;

        UI.DisableDemolish();
        UI.Renovation(false, true);

        Modal.CloseAll();

        Assets.Selectors.Selector selector = FindObjectOfType<Assets.Selectors.Selector>();
        if (selector != null)
            Destroy(selector.gameObject);
    }

    /// <summary>
    /// Re-enables every button and toggle under the "ActionsMenu" and "Filter" children.
    /// SetActionsOptions and SetBuildingsFilterOptions only ever disable, so this is the way back.
    /// </summary>
    public void ResetAvailibility()
    {
        Transform actionsMenu = this.transform.Find("ActionsMenu");

        foreach(Button button in actionsMenu.GetComponentsInChildren<Button>())
        {
            button.interactable = true;
        }

        foreach(Toggle toggle in actionsMenu.GetComponentsInChildren<Toggle>())
        {
            toggle.interactable = true;
        }

        Transform filterMenu = this.transform.Find("Filter");

        foreach (Toggle toggle in filterMenu.GetComponentsInChildren<Toggle>())
        {
            toggle.interactable = true;
        }
    }

    /// <summary>
    /// Disables every action button and toggle whose GameObject name is not in names. Matching is
    /// exact and case-sensitive, and controls already disabled stay disabled.
    /// </summary>
    public void SetActionsOptions(params string[] names)
    {
        Transform actionsMenu = this.transform.Find("ActionsMenu");

        foreach(Button button in actionsMenu.GetComponentsInChildren<Button>())
        {
            if (names.Contains(button.name))
                continue;

            button.interactable = false;
        }

        foreach(Toggle toggle in actionsMenu.GetComponentsInChildren<Toggle>())
        {
            if (names.Contains(toggle.name))
                continue;

            toggle.interactable = false;
        }
    }

    /// <summary>
    /// Filter toggles are named after their group Type in Start, so names must be those Type
    /// strings exactly as set in the inspector.
    /// </summary>
    public void SetBuildingsFilterOptions(params string[] names)
    {
        Transform filterMenu = this.transform.Find("Filter");

        foreach (Toggle toggle in filterMenu.GetComponentsInChildren<Toggle>())
        {
            if (names.Contains(toggle.name))
                continue;

            toggle.interactable = false;
        }
    }

    #endregion
}
