/*
 * Runs the in-game UI of the farm scene. On wake it registers itself as the game's UI view, and it
 * fades the HUD and the modal layer in and out. Each frame it reads keyboard and mouse input and
 * raycasts clicks against named layers. A click either opens a staff, building, machine or field
 * modal, or, in demolish or renovation mode, highlights and then destroys or renovates the object
 * under the cursor. The projector instance and the two selected-object fields hold the highlight
 * state, and HideProjector clears it before each new highlight. A real-time coroutine re-sorts the
 * registered above-world tooltips once a second.
 */
using Assets.Scripts;
using Assets.Scripts.AI;
using Assets.Scripts.Buildings;
using Assets.Scripts.Contracts;
using Assets.Scripts.Foliage;
using Assets.Scripts.Loans;
using Assets.Scripts.Machines;
using Assets.Scripts.Tasks;
using cakeslice;
using I2.Loc;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// RequireComponent makes Unity add a Canvas when this component is attached to an object that
/// lacks one.
/// </summary>
[AddComponentMenu("Farm Manager/UI logic")]
[RequireComponent(typeof(Canvas))]
public class UiLogic : MonoBehaviour
{
    /// <summary>
    /// When left unassigned, Start falls back to MenuWindow.Instance; LateUpdate and
    /// SavedInfoCoroutine call it directly.
    /// </summary>
    public MenuWindow Menu;
    public Canvas Canvas;
    /// <summary>
    /// Parent of the modal layer. ShowModals and HideModals get or add its CanvasGroup on first
    /// use, and ShowMachinesMarketModal searches its children for an open market modal.
    /// </summary>
    public Transform Modals;
    /// <summary>
    /// Created empty in Awake. CloseAllModals and HideProjector read it through
    /// GameManager.UIModelView, which points back to this instance.
    /// </summary>
    public List<Modal> OpenedModals;

    [Header("Staff")]
    public StaffToAssignModal StaffToAssignModal;
    [Header("Loans")]
    public LoansToTakeOutModal LoansToTakeOutModal;
    public LoansHistoryModal LoansHistoryModal;

    [Header("HUD Objects")]
    public GameObject ModalsContainer;
    /// <summary>
    /// Faded in by ShowHUD; it is made interactable only after the fade reaches full alpha.
    /// </summary>
    public CanvasGroup GameHudCanvasGroup;
    public GameObject TooltipsContainer;

	[Header("Prefabs")]
	public AnimalsBuildingModal AnimalsBuildingModalPrefab;
    /// <summary>
    /// Template cloned by SetProjector(Bounds). At most one clone exists at a time, held in
    /// _projectorInstance and destroyed by HideProjector.
    /// </summary>
    public Projector BlueProjector;
    public ButtonPrefab TextButton;

    /// <summary>
    /// Demolish and renovation cursors use a hotspot at (0, texture height); the default cursor
    /// uses (0, 0).
    /// </summary>
    public Texture2D cursorDemolish;
    public Texture2D cursorRenovation;
    public Texture2D cursorDefault;

    /// <summary>
    /// Cleared by HideModals and set by ShowModals. A running fade-out checks it every frame, so
    /// calling ShowModals mid-fade stops the fade.
    /// </summary>
    private bool _showModals = true;

    /// <summary>
    /// Goes false when a demolish or renovation click hits a target and true again when the left
    /// button is released, so holding the button triggers that click branch only once.
    /// </summary>
    private bool btnUp = true;

    private Projector _projectorInstance;
    private bool _isDemolishing;
    private Machine _selectedMachine;
    /// <summary>
    /// While true, Update skips every world raycast, both hover and click.
    /// </summary>
    public bool IsBuyingLand;
    private bool _isPhotoMode;
    /// <summary>
    /// When set, demolish hovering reacts only to hives that belong to this apiary. Cancelling
    /// demolish clears it.
    /// </summary>
    private ApiaryBuilding _demolishHives = null;
    private bool _isRenovating;

    /// <summary>
    /// Assigned when ShowMachinesMarketModal creates a new market modal.
    /// </summary>
    public Modal CurrentFocusedModal { get; set; }

    /// <summary>
    /// Filled through RegisterTooltip and UnregisterTooltip, and reordered by SortTooltips once per
    /// real-time second.
    /// </summary>
    private List<TooltipAbove> _tooltipsAbove;
    /// <summary>
    /// Created on the first hover over a renovatable building. Later hovers move it next to the
    /// cursor and set its text, and HideProjector deactivates it.
    /// </summary>
    private GUIText _renovationInfoText;
    private GameObject extraInfoGameObject;

    /// <summary>
    /// Toggled with Tab; each field's above-field tooltip is told to refresh right after the
    /// toggle.
    /// </summary>
    public bool FieldTooltipsVisible;
    public CanvasGroup ModalCanvasGroup;

    public void ShowHUD()
    {
        // The fade runs as a coroutine, so the HUD becomes visible over several frames rather than
        // at once.
        StartCoroutine(showHud());
    }

    private IEnumerator showHud()
    {
        // Alpha rises by 0.05 per frame, so a fade from 0 takes about twenty frames. Interactable
        // is set only after the loop exits.
        while (GameHudCanvasGroup.alpha < 1)
        {
            GameHudCanvasGroup.alpha += 0.05f;
            yield return null;
        }
        GameHudCanvasGroup.interactable = true;
        yield return null;
    }

    /// <summary>
    /// Show modals, if player is in other context then Building Modal, etc, are hidden.
    /// </summary>
    public void ShowModals()
    {
        // The CanvasGroup is resolved lazily: an existing one is reused, otherwise one is added,
        // so either method works before any other setup.
        if (ModalCanvasGroup == null)
            ModalCanvasGroup = Modals.gameObject.GetComponent<CanvasGroup>();
        if (ModalCanvasGroup == null)
            ModalCanvasGroup = Modals.gameObject.AddComponent<CanvasGroup>();
        _showModals = true;
        // No fade-in is used; alpha and raycast blocking are restored immediately.
        ModalCanvasGroup.blocksRaycasts = true;
        ModalCanvasGroup.alpha = 1f;
    }

    public void HideModals()
    {
        if (ModalCanvasGroup == null)
            ModalCanvasGroup = Modals.gameObject.GetComponent<CanvasGroup>();
        if (ModalCanvasGroup == null)
            ModalCanvasGroup = Modals.gameObject.AddComponent<CanvasGroup>();

        // The flag is cleared before the coroutine starts, because the coroutine's loop condition
        // reads it.
        _showModals = false;
        StartCoroutine(HideModalsCoroutine());
    }

    IEnumerator HideModalsCoroutine()
    {
        var alpha = 1f;
        // Raycasts are released at the start of the fade, so clicks pass through the modals while
        // they are still visible.
        ModalCanvasGroup.blocksRaycasts = false;
        // At 0.1 per frame the fade lasts about ten frames. It ends early if ShowModals sets
        // _showModals back to true.
        while (alpha > 0f && !_showModals)
        {
            alpha -= 0.1f;
            ModalCanvasGroup.alpha = alpha;
            yield return null;
        }
        // The final value depends on which way the fade ended: 1 if ShowModals interrupted it,
        // otherwise exactly 0, which drops any float residue from the subtraction.
        ModalCanvasGroup.alpha = _showModals ? 1f : 0f;
        yield return null;
    }

    private Vector3 transformLastPosition;

    private bool isRoadsDestroing;

    private void Awake()
    {
        // Other scripts reach this component through GameManager.UIModelView, and this class uses
        // the same reference in Update, CloseAllModals and HideProjector.
        GameManager.UIModelView = this;
        _tooltipsAbove = new List<TooltipAbove>();
        OpenedModals = new List<Modal>();
        // Both lists exist from Awake on, so tooltips can register and modals can be tracked once
        // this component has woken.
        RefreshCanvasScalar();
    }

    private void Start()
    {
        if (Menu == null)
        {
            Menu = MenuWindow.Instance;
        }
        if (Menu != null)
        {
            Menu.SetAsIngame();
        }
        // The coroutine loops forever and stops only when this behaviour is disabled or destroyed.
        StartCoroutine(LogicCoroutine());
    }

    /// <summary>
    /// The building currently outlined for demolish or renovation. SetProjector(Building) returns
    /// early when given the same building, so hovering over one building every frame does not
    /// rebuild its outlines.
    /// </summary>
    Building demolishSelectedObject;
    /// <summary>
    /// The tree currently outlined through ForestRenderer. HideProjector clears its outline and
    /// resets this to null.
    /// </summary>
    GameObject gameObjectSelectedObject;

    // Update is called once per frame
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            FieldTooltipsVisible = !FieldTooltipsVisible;
            foreach (var item in LogisticManager.Instance.Fields)
            {
                item.TooltipAboveField.Change();
            }
        }
        if (Input.GetKeyDown(KeyCode.F5))
        {
            // Save and load keys do nothing until the scene is initialised. The return also ends
            // this frame's Update, so no other input is handled in that frame.
            if (!SavesManager.InitializedScene)
                return;
            SavesManager.Save();
            // The save list in the menu is refreshed so the new save appears without reopening it.
            GameManager.UIModelView.Menu.RefreshSaveGames(true);
        }
        else if (Input.GetKeyDown(KeyCode.F9))
        {
            if (!SavesManager.InitializedScene)
                return;
            SavesManager.LoadNotSoQuick();
        }
        else if (Input.GetKeyDown(KeyCode.F8) && Debug.isDebugBuild)
        {
            // Quick load on F8 works only in development builds.
            SavesManager.LoadQuick();
        }

        if (_isDemolishing)
        {
            // Cancelling demolish also clears the apiary restriction, so the next Demolish() call
            // without an apiary affects every target type.
            if (InputExtension.IsCancel)
            {
                _demolishHives = null;
                this.DisableDemolish();
            }
        }
        if (_isRenovating)
        {
            if (InputExtension.IsCancel)
            {
                Renovation(false, true);
            }
        }

        // The hover and click handling for both modes is skipped while land is being bought, in
        // photo mode, or while the pointer is over a UI element.
        if (_isDemolishing || _isRenovating)
        {
            if (!(IsBuyingLand || _isPhotoMode || EventSystem.current.IsPointerOverGameObject()))
            {
                var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                RaycastHit hit = new RaycastHit();

                // The hover mask includes Roads and Bridges, which the click raycast below does
                // not. Those two are destroyed from this branch while the button is held.
                var overUi = Physics.Raycast(ray, out hit, float.MaxValue, LayerMask.GetMask(new string[] { "Building", "Field", "Roads", "Tree", "BuildingDecoration", "Bridges" }));
                if (overUi)
                {
                    if (_isRenovating)
                    {
                        // In renovation mode only buildings that can be renovated and are not
                        // already renovating get an outline, drawn with colour index 4.
                        Building opts = hit.transform.gameObject.GetComponentInParent<Building>();
                        if (opts != null)
                        {
                            if (opts.CanRenovate() && !opts.IsRenovating)
                            {
                                SetProjector(opts, 4);

                                // On the very first hover the label is only created. It is
                                // positioned and filled from the next frame on, through the else
                                // branch.
                                if (_renovationInfoText == null)
                                {
                                    extraInfoGameObject = new GameObject("ExtraInfoGameObject");
                                    extraInfoGameObject.transform.SetParent(this.transform.parent);
                                    _renovationInfoText = extraInfoGameObject.AddComponent<GUIText>();
                                    _renovationInfoText.fontSize = 16;
                                    _renovationInfoText.fontStyle = FontStyle.Bold;
                                    _renovationInfoText.gameObject.SetActive(true);
                                }
                                else
                                {
                                    if (!_renovationInfoText.gameObject.activeSelf)
                                    {
                                        _renovationInfoText.gameObject.SetActive(true);
                                    }
                                    // The offset is in viewport units, so 0.035 is 3.5% of the
                                    // screen width. It grows as the canvas shrinks: at canvas
                                    // scale 1 it is 0.035, and at scale 0.8 it is 0.035 + 0.035 ×
                                    // 0.2 = 0.042.
                                    float mouseXOffset = 0.035f + 0.035f * (1 - Canvas.GetComponent<RectTransform>().localScale.x);
                                    float mouseYOffset = 0.03f;
                                    _renovationInfoText.transform.position = Camera.main.ScreenToViewportPoint(Input.mousePosition) + new Vector3(mouseXOffset, mouseYOffset, 0);
                                    // The price is shown when renovation is allowed or the cheat
                                    // is on. Otherwise the localised refusal text is shown.
                                    _renovationInfoText.text = Console.RenovationCheat || LogisticManager.Instance.RenovationAllowed(opts)
                                        ? GameManager.sBuildingRenovationPrice(opts)
                                        : LocalizationManager.GetTermTranslation("CantRenovateBuilding");
                                }
                            }
                        }
                    }
                    else
                    {
                        // With an apiary restriction, hitting anything that is not one of that
                        // apiary's hives ends the frame's Update early and leaves any earlier
                        // highlight in place.
                        if (_demolishHives != null)
                        {
                            HiveBuidling hBuilding = hit.transform.gameObject.GetComponentInParent<HiveBuidling>();
                            if (hBuilding == null || hBuilding.Apiary != _demolishHives)
                            {
                                return;
                            }
                        }
                        var building = hit.transform.gameObject.GetComponentInParent<Building>();
                        // A building is outlined for demolition only if it is not the owners
                        // building and cannot be renovated. Any other hit falls through to the
                        // field, bridge, tree and road checks on the same hit.
                        if (building != null && !(building is OwnersBuilding) && !building.CanRenovate())
                        {
                            SetProjector(building);
                        }
                        else
                        {
                            var field = hit.transform.gameObject.GetComponent<Field>();
                            if (field != null && !field.DestroyThisField)
                            {
                                // Fields are marked with a red projector sized to their box
                                // collider, unless they are already flagged for destruction.
                                SetProjector(field.GetComponent<BoxCollider>().bounds, Color.red);
                            }
                            else
                            {
                                var bridge = hit.transform.gameObject.GetComponentInParent<Bridge>();
                                if (bridge != null)
                                {
                                    // Bridges are destroyed while the left button is held
                                    // (GetMouseButton, not a button-down event), so no separate
                                    // confirming click is needed.
                                    if (bridge.IsDestroyable)
                                    {
                                        bridge.SetSelector();
                                        if (Input.GetMouseButton(0))
                                        {
                                            bridge.Destroy();
                                        }
                                    }
                                }
                                else
                                {
                                    var tree = hit.transform.gameObject.GetComponentInParent<EnviroTree>();
                                    if (tree != null && !tree.IsHidden)
                                    {
                                        SetTreeProjector(tree);
                                    }
                                    else
                                    {
                                        var road = hit.transform.gameObject.GetComponent<Road>();

                                        if (road != null && road.IsDestroyable)
                                        {
                                            // Roads get the same red projector as fields, sized to
                                            // the road's box collider.
                                            SetProjector(road.GetComponent<BoxCollider>().bounds, Color.red);

                                            if (Input.GetMouseButton(0))
                                            {
                                                // Holding the button over roads destroys them one
                                                // after another while dragging. A road is destroyed
                                                // only when the mouse has moved more than 0.2 from
                                                // where the last one was destroyed. The return skips
                                                // the click branch for that frame.
                                                if (btnUp)
                                                {
                                                    // Set while dragging over roads. It blocks the click
                                                    // branch below and is cleared when the button is
                                                    // released.
                                                    isRoadsDestroing = true;

                                                    if (Extensions.XZDistance(Input.mousePosition, this.transformLastPosition) > 0.2f)
                                                    {
                                                        road.Destroy();
                                                        this.transformLastPosition = Input.mousePosition;
                                                        return;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // When the ray hits nothing on the hover layers, the current highlight is
                    // cleared.
                    HideProjector();
                }
                // Click actions run only on a fresh press while no road drag is in progress.
                if ((!isRoadsDestroing) && btnUp)
                {
                    if (Input.GetMouseButtonDown(0))
                    {
                        ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                        if (Physics.Raycast(ray, out hit, float.MaxValue, LayerMask.GetMask(new string[] { "Field", "Building", "Tree", "BuildingDecoration" })))
                        {
                            // btnUp is cleared as soon as the ray hits, even if a selector below
                            // aborts the click. It stays false until the mouse-up handler at the
                            // end of Update.
                            btnUp = false;
                            // An existing Selector in the scene takes priority, and the click is
                            // ignored.
                            var selector = FindObjectOfType<Assets.Selectors.Selector>();
                            if (selector != null)
                            {
                                return;
                            }
                            Building opts = hit.transform.gameObject.GetComponentInParent<Building>();
                            // A renovation click repeats the hover conditions, checks that
                            // renovation is allowed, leaves renovation mode, charges the price
                            // through the wallet, and then starts the renovation stage.
                            if (opts != null && (_isRenovating && opts.CanRenovate() && !opts.IsRenovating))
                            {
                                if (!Console.RenovationCheat && !LogisticManager.Instance.RenovationAllowed(opts))
                                {
                                    return;
                                }
                                Renovation(false, true);
                                GameManager.Wallet.Pay("WALLET.Pay.RenovationBuilding", GameManager.iBuildingRenovationPrice(opts), 1f, "BUILDING." + opts.Name);
                                opts.RenovationStageFun();
                                HideProjector();
                                return;
                            }
                            else
                            {
                                // In renovation mode a click on anything that cannot be renovated
                                // does nothing and never reaches the demolish handling below.
                                if (_isRenovating)
                                {
                                    return;
                                }
                            }

                            if (hit.transform.gameObject.layer == LayerMask.NameToLayer("Building"))
                            {
                                var building = hit.transform.gameObject.GetComponentInParent<Building>();
                                if (building is GlasshouseBuilding)
                                {
                                    var glasshouse = building as GlasshouseBuilding;
                                    // A glasshouse whose field modal is open is ignored, so the
                                    // building cannot be destroyed from under its modal.
                                    if (glasshouse._field != null && glasshouse._field.ModalActive)
                                        return;
                                }
                                if (building != null)
                                {
                                    var opt = hit.transform.gameObject.GetComponentInParent<Building>();
                                    // The same test as the hover highlight, so only a building
                                    // that was outlined gets destroyed. Glasshouses use their own
                                    // Destroy(true) overload.
                                    if (opt != null && !(opt is OwnersBuilding) && !opt.CanRenovate())
                                    {
                                        if (building is GlasshouseBuilding)
                                        {
                                            (building as GlasshouseBuilding).Destroy(true);
                                        }
                                        else
                                        {
                                            opt.Destroy();
                                        }
                                    }
                                    HideProjector();
                                    return;
                                }
                            }
                            else if (hit.transform.gameObject.layer == LayerMask.NameToLayer("BuildingDecoration"))
                            {
                                _selectedMachine = null;

                                // The decoration component may be on the hit collider or on one of
                                // its parents, and both places are checked.
                                DecorationBuilding deco = hit.transform.gameObject.GetComponent<DecorationBuilding>();
                                DecorationBuilding deco2 = hit.transform.gameObject.GetComponentInParent<DecorationBuilding>();
                                if (deco != null)
                                    deco.Destroy();
                                else if (deco2 != null)
                                    deco2.Destroy();
                                HideProjector();
                                return;
                            }
                            else if (hit.transform.gameObject.layer == LayerMask.NameToLayer("Field"))
                            {
                                var field = hit.transform.gameObject.GetComponent<Field>();
                                if (field.IsGlassHouse)
                                    return;
                                if (field != null && !field.DestroyThisField)
                                {
                                    // destroyWithoutAsking is false, so Field is asked to destroy
                                    // with confirmation rather than silently.
                                    field.DestroyField(destroyWithoutAsking: false);
                                }
                                HideProjector();
                                return;
                            }
                            else if (hit.transform.gameObject.layer == LayerMask.NameToLayer("Tree"))
                            {
                                // Trees can be cut only when their position lies inside the
                                // collider bounds of a user field that is owned.
                                bool ownedField = false;
                                foreach (var field in TerrainGrid.Instance.UserField.UserFields)
                                {
                                    if (!field.Owned)
                                        continue;
                                    if(field.Collider.bounds.Contains(hit.transform.position))
                                    {
                                        ownedField = true;
                                        break;
                                    }
                                }
                                if (!ownedField)
                                    return;

                                var isHidden = false;
                                var enviroTree = hit.transform.gameObject.GetComponentInParent<EnviroTree>();
                                if (enviroTree != null)
                                {
                                    isHidden = enviroTree.IsHidden;
                                }
                                var currentCutter = hit.transform.gameObject.GetComponentInParent<TreeCutter>();
                                // A cutter is added only when the tree has none and is not hidden,
                                // so clicking the same tree again does not stack cutters.
                                if (currentCutter == null && !isHidden)
                                {
                                    Vector3 horizontal = Vector3.left;
                                    horizontal.y = 0;
                                    horizontal.Normalize();
                                    // Rotating Vector3.up onto Vector3.left is a 90° turn about
                                    // +Z, so the cutter's target orientation tips the tree toward
                                    // −X. Zeroing y and normalising leave Vector3.left unchanged.
                                    Quaternion rot = Quaternion.FromToRotation(Vector3.up, horizontal);

                                    var tr = hit.transform;
                                    // When the hit collider is not the EnviroTree itself, the
                                    // cutter goes on the hit object's parent, unless that parent
                                    // is the Terrain.
                                    if (tr.GetComponent<EnviroTree>() == null)
                                    {
                                        tr = hit.transform;
                                        if (tr.transform.parent.GetComponent<Terrain>() == null)
                                        {
                                            tr = tr.transform.parent;
                                        }
                                    }
                                    var cutter = tr.gameObject.AddComponent<TreeCutter>();
                                    cutter.To = rot;
                                    cutter.RestoreWalkability = true;
                                }
                            }
                        }
                    }
                }
            }
        }
        // Selection clicks are handled in their own block, outside the demolish and renovation
        // branch, and use their own layer mask, which adds Machine, Terrain and Worker.
        if (!IsBuyingLand && !_isPhotoMode && Input.GetMouseButtonDown(0) && !EventSystem.current.IsPointerOverGameObject())
        {
            var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            RaycastHit hit;

            var overUi = Physics.Raycast(ray, out hit, float.MaxValue, LayerMask.GetMask(new string[] { "Field", "Building", "Machine", "Terrain", "Worker", "Tree", "BuildingDecoration" }));
            if (overUi)
            {
                var selector = FindObjectOfType<Assets.Selectors.Selector>();
                if (selector != null)
                {
                    return;
                }
                if (hit.transform.gameObject.layer == LayerMask.NameToLayer("Worker"))
                {
                    Staff staff = hit.transform.gameObject.GetComponent<Staff>();
                    // Staff marked as external never open a staff modal.
                    if (staff.ExternalStaff)
                    {
                        return;
                    }
                    StaffModal.Instantiate(staff);
                }
                else if (hit.transform.gameObject.layer == LayerMask.NameToLayer("Building"))
                {
                    var building = hit.transform.gameObject.GetComponentInParent<Building>();
                    if (building is GlasshouseBuilding)
                    {
                        var glasshouse = building as GlasshouseBuilding;
                        if (glasshouse._field != null && glasshouse._field.ModalActive)
                            return;
                    }
                    _selectedMachine = null;
                    if (building != null)
                    {
                        // A building opens its modal unless the click hit its main collider and
                        // the building disallows selection through that collider.
                        if (building.AllowMainColliderSelection || building.MainCollider != hit.collider)
                        {
                            building.ShowModal();
                            return;
                        }
                    }
                    if (building == null)
                    {
                        // A hit on the Building layer with no Building component may belong to an
                        // animal spawn. Clicking within 4 units (XZ) of a running-away animal
                        // removes that animal's run-away task.
                        var animalsSpawn = hit.transform.gameObject.GetComponentInParent<AnimalsSpawn>();
                        if (animalsSpawn != null)
                        {
                            const int distance = 4;
                            var animals = animalsSpawn.GetComponentsInChildren<Animal>();
                            foreach (var animal in animals)
                            {
                                if (Extensions.XZDistance(hit.transform.position, animal.transform.position) < distance)
                                {
                                    if (animal.RunAway)
                                    {
                                        var animalTask = TaskManager.Instance.CurrentTasks.Where(item => item is AnimalRunAwayTask).Cast<AnimalRunAwayTask>().Where(item => item.Animal == animal).FirstOrDefault();
                                        if (animalTask != null)
                                        {
                                            animalTask.Remove(false);
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (hit.transform.gameObject.layer == LayerMask.NameToLayer("Machine"))
                {
                    _selectedMachine = hit.transform.gameObject.GetComponent<Machine>();
                    // An external machine opens its modal only when it is a Vehicle that can be
                    // teleported.
                    if (_selectedMachine.ExternalMachine)
                    {
                        if (!(_selectedMachine is Vehicle))
                        {
                            return;
                        }
                        if (!(_selectedMachine as Vehicle).CanBeTeleport)
                        {
                            return;
                        }
                    }
                    MachineModal.Instantiate(_selectedMachine);
                }
                else if (hit.transform.gameObject.layer == LayerMask.NameToLayer("Field"))
                {
                    var field = hit.transform.gameObject.GetComponent<Field>();
                    if (field.IsGlassHouse)
                        return;
                    // When birds are on the field, the click scares them at the first ray's hit
                    // point instead of opening the field modal. The second raycast only checks
                    // that Terrain or Field is under the cursor.
                    if (!field.birdsOnField)
                    {
                        field.ShowModal();
                    }
                    else
                    {
                        RaycastHit hit2;
                        var ray2 = Camera.main.ScreenPointToRay(Input.mousePosition);
                        if(Physics.Raycast(ray2, out hit2, Mathf.Infinity, LayerMask.GetMask(new string[] { "Terrain", "Field" })))
                        {
                            var position = hit.point;
                            field.ScareBirds(position);
                        }
                    }
                }
                else if (hit.transform.gameObject.layer == LayerMask.NameToLayer("Terrain"))
                {
                    // A click on bare terrain clears the highlight and closes the modals.
                    this.HideProjector();
                    Modal.CloseAll();
                }
            }
        }

        if (Input.GetMouseButtonUp(0))
        {
            // Releasing the button ends any road drag and re-arms the click branch of the demolish
            // and renovation handling.
            this.isRoadsDestroing = false;
            btnUp = true;
        }
    }

    /// <summary>
    /// Sets the CanvasScaler's width-or-height match from the camera aspect. An aspect of 1.6
    /// (16:10) or below gives 0 (width), about 1.78 (16:9) gives 0.5, and 1.8 or above, such as
    /// 21:9 at about 2.33, gives 1 (height).
    /// </summary>
    public void RefreshCanvasScalar()
    {
        var canvasScaler = GetComponent<CanvasScaler>();
        if (canvasScaler == null)
        {
            return;
        }
        if ((1.6 < Camera.main.aspect) && (Camera.main.aspect < 1.8))
        {
            canvasScaler.matchWidthOrHeight = 0.5f;
        }
        else if ((1.6 >= Camera.main.aspect))
        {
            canvasScaler.matchWidthOrHeight = 0f;
        }
        else if ((1.8 <= Camera.main.aspect))
        {
            canvasScaler.matchWidthOrHeight = 1f;
        }
    }

    private IEnumerator LogicCoroutine()
    {
        // Real-time waiting keeps the sorting running while Time.timeScale is 0.
        var waitRealtime = new WaitForSecondsRealtime(1f);
        while (true)
        {
            yield return waitRealtime;
            SortTooltips();
        }
    }

    /// <summary>
    /// Pinned modals stay open. The list is read through GameManager.UIModelView, which is this
    /// instance after Awake.
    /// </summary>
    public void CloseAllModals()
    {
        for (int i = 0; i < GameManager.UIModelView.OpenedModals.Count; i++)
        {
            var opt = GameManager.UIModelView.OpenedModals[i];
            if (opt != null && !opt.IsPinned)
            {
                opt.Close();
            }
        }
    }

    /// <summary>
    /// Sorts in place in ascending order of Distance, using a middle pivot and inclusive bounds,
    /// then recurses on the two partitions.
    /// </summary>
    public static void QuickSort(List<TooltipAbove> array, int left, int right)
    {
        int i = left, j = right;
        float pivot = array[(left + right) / 2].Distance;

        while (i < j)
        {
            while (array[i].Distance < pivot) i++;
            while (array[j].Distance > pivot) j--;

            if (i <= j)
            {
                TooltipAbove temp = array[i];
                array[i++] = array[j];
                array[j--] = temp;
            }
        }

        if (left < j)
            QuickSort(array, left, j);

        if (i < right)
            QuickSort(array, i, right);
    }

    private void SortTooltips()
    {
        // An empty or single-item list needs no ordering.
        if (_tooltipsAbove.Count <= 1)
            return;

        QuickSort(_tooltipsAbove, 0, _tooltipsAbove.Count - 1);

        // Sorting orders count down from −100, so the lowest Distance gets the highest order and
        // is drawn on top. For distances 5, 2 and 9 the sorted list is 2, 5, 9, with orders −100,
        // −101 and −102.
        int orderBase = -100;
        for (int i = 0; i < _tooltipsAbove.Count; i++)
        {
            _tooltipsAbove[i].Canvas.sortingOrder = orderBase--;
        }
    }

    private void LateUpdate()
    {
        // EscapeInterrupted lets other scripts use Escape during the frame so the menu does not
        // also toggle. It is reset every LateUpdate, so the block lasts one frame.
        if (!InputExtension.EscapeInterrupted && Input.GetKeyDown(KeyCode.Escape))
        {
            Menu.Toggle();
        }
        InputExtension.EscapeInterrupted = false;
    }

    /// <summary>
    /// Replaces any previous highlight with a projector 40 units above the bounds centre.
    /// orthographicSize is half the Z extent and aspect is X/Z, so 10 × 4 bounds give size 2 and
    /// aspect 2.5. A zero Z extent falls back to aspect 1.
    /// </summary>
    public void SetProjector(Bounds b, Color? c = null)
    {
        HideProjector();
        _projectorInstance = Instantiate(BlueProjector);
        _projectorInstance.transform.position = b.center + Vector3.up * 40f;
        _projectorInstance.orthographicSize = (b.size.z / 2.0f);
        var aspec = (b.size.z == 0) ? 1.0f : b.size.x / (b.size.z);
        _projectorInstance.aspectRatio = aspec;
        _projectorInstance.material.SetFloat("_SizeX", b.size.x);
        _projectorInstance.material.SetFloat("_SizeY", b.size.z);
        if (c != null)
        {
            _projectorInstance.material.SetColor("_Color", c.Value);
        }
    }

    public void SetTreeProjector(EnviroTree tree)
    {
        // Hovering over the same tree each frame returns early, so the outline is not cleared and
        // set again.
        if (tree.gameObject == gameObjectSelectedObject)
        {
            return;
        }
        this.HideProjector();
        this.gameObjectSelectedObject = tree.gameObject;

        // Tree outlines go through ForestRenderer, keyed by instance id and position.
        // HideProjector clears them with the same key.
        ForestRenderer.Instance.SetOutline((tree as Object).GetInstanceID(), tree.transform.position);
    }

    /// <summary>
    /// Puts an Outline on every child mesh renderer, reusing existing ones. The colour index is 0
    /// unless a non-negative colour is given; renovation passes 4.
    /// </summary>
    public void SetProjector(Building b, int color = -1)
    {
        if (b == demolishSelectedObject)
        {
            return;
        }
        this.HideProjector();
        this.demolishSelectedObject = b;

        var gos = b.gameObject.GetComponentsInChildren<MeshRenderer>();
        foreach (var meshRenderer in gos)
        {
            Outline outline = meshRenderer.gameObject.GetComponent<Outline>();
            if (outline != null)
            {
                outline.color = 0;
            }
            else
            {
                outline = meshRenderer.gameObject.AddComponent<Outline>();
                outline.color = 0;
            }
            if (color >= 0)
            {
                outline.color = color;
            }
        }
    }

    /// <summary>
    /// Outlines on the selected building are kept, recoloured to index 2, while a BuildingModal for
    /// that building is open; otherwise they are removed. Both selection fields are always reset.
    /// </summary>
    public void HideProjector()
    {
        if (_renovationInfoText != null)
            _renovationInfoText.gameObject.SetActive(false);

        if (_projectorInstance != null)
            Destroy(_projectorInstance.gameObject);

        if (this.demolishSelectedObject != null)
        {
            var gos = this.demolishSelectedObject.GetComponentsInChildren<Outline>();
            var isModalOpened = false;
            foreach (var opt in GameManager.UIModelView.OpenedModals)
            {
                if (opt is BuildingModal && (opt as BuildingModal).Building == this.demolishSelectedObject)
                {
                    foreach (var outline in gos)
                    {
                        outline.color = 2;
                    }
                    isModalOpened = true;
                    break;
                }
            }
            if (!isModalOpened)
            {
                foreach (var outline in gos)
                {
                    Destroy(outline);
                }
            }
        }
        if (this.gameObjectSelectedObject != null)
        {
            var tree = gameObjectSelectedObject.GetComponent<EnviroTree>();
            if (tree != null)
            {
                ForestRenderer.Instance.ClearOutline((tree as Object).GetInstanceID(), tree.transform.position);
            }
            else
            {
                var gos = gameObjectSelectedObject.GetComponentsInChildren<Outline>();
                foreach (var outline in gos)
                {
                    Destroy(outline);
                }
            }
        }
        this.demolishSelectedObject = null;
        this.gameObjectSelectedObject = null;
    }

    public void ShowMachinesMarketModal(string[] types = default(string[]), BuildingSize machineSize = BuildingSize.None)
    {
        // A new market modal is created only when none is already open under Modals.
        var machinesMarketModal = GameManager.UIModelView.Modals.GetComponentInChildren<MachinesMarketModal>();
        if (machinesMarketModal == null)
            CurrentFocusedModal = MachinesMarketModal.Create(types: types, machineSize: machineSize);
    }

    public void ShowLoansHistory()
    {
        LoansHistoryModal.Show();
    }

    public void ShowLoanTakeOutModal()
    {
        // The modal receives OnTakeLoan as its callback, so picking a loan passes it to the
        // wallet.
        LoansToTakeOutModal.SetData(OnTakeLoan);
        LoansToTakeOutModal.Show();
    }

    public void OnTakeLoan(Loan loan)
    {
        GameManager.Wallet.TakeLoan(loan);
    }

    public void DemolishCurrentBuilding()
    {
        this.HideProjector();
    }

    /// <summary>
    /// Entering demolish mode clears any highlight. The demolish cursor also turns renovation off
    /// without changing the cursor again.
    /// </summary>
    public void Demolish()
    {
        this._isDemolishing = true;
        this.HideProjector();
        this.SetCursor("demolish");
    }

    public void Demolish(ApiaryBuilding apiary)
    {
        // The restriction is set before demolish mode starts, so the first hover already filters
        // to this apiary's hives.
        _demolishHives = apiary;
        this.Demolish();
    }

    public void DisableDemolish()
    {
        // Leaving demolish mode resets the cursor, which also ends renovation mode.
        this._isDemolishing = false;
        this.HideProjector();
        this.SetCursor("default");
    }

    /// <summary>
    /// Does nothing when the state is unchanged. Enabling turns demolish off. _isRenovating is set
    /// before SetCursor, so the nested Renovation(false, false) call from SetCursor returns at the
    /// first check.
    /// </summary>
    public void Renovation(bool enable, bool setCursor = true)
    {
        if (enable == _isRenovating)
            return;
        if (enable)
            _isDemolishing = false;
        _isRenovating = enable;
        if (setCursor)
            SetCursor(enable ? "renovation" : "default");
        if (!enable)
            HideProjector();
    }
    public void SetCursor(string cursor)
    {
        switch (cursor)
        {
            case "demolish":
                // The demolish cursor also leaves renovation mode, so the two modes never show
                // together.
                Cursor.SetCursor(cursorDemolish, new Vector2(0, cursorDemolish.height), CursorMode.Auto);
                Renovation(false, false);
                break;
            case "renovation":
                Cursor.SetCursor(cursorRenovation, new Vector2(0, cursorRenovation.height), CursorMode.Auto);
                break;
            default:
                Cursor.SetCursor(cursorDefault, Vector2.zero, CursorMode.Auto);
                Renovation(false, false);
                break;
        }
    }

    public bool GetIsBuyingLand()
    {
        return this.IsBuyingLand;
    }

    public void SetIsBuyingLand(bool _isBuyingLand)
    {
        this.IsBuyingLand = _isBuyingLand;
    }

    public void SetIsPhotoMode(bool _isPhotoMode)
    {
        this._isPhotoMode = _isPhotoMode;
    }

    public void ShowOwnersBuildingView(int view)
    {
        // Opens the requested view only on a placed owners building; one that is still a selector
        // does not count. Otherwise a message offers the cheapest owners building type to build,
        // or no option when none exists.
        var building = LogisticManager.Instance.GetBuildings.FirstOrDefault(item => item is OwnersBuilding) as OwnersBuilding;
        if (building != null && !building.IsSelector)
        {
            building.ShowModalWithView(view);
        }
        else
        {
            IEnumerable<Building> ownersBuildings = GameManager.Buildings.Where(item => item is OwnersBuilding);
            Building selectBuilding = ownersBuildings.Any() ? ownersBuildings.OrderBy(item => item.GetPrice).First() : null;
            MessagesManager.Instance.AddMessageWithBuildOption(LocalizationManager.GetTermTranslation("MESSAGE.OwnerBuilding.DontHaveOwnerBuilding"), selectBuilding);
        }
    }

    public void ShowOwnersBuildingView(int view, Contract contract)
    {
        // The same as the view-only overload, but the contract is passed on to the opened view.
        var building = LogisticManager.Instance.GetBuildings.FirstOrDefault(item => item is OwnersBuilding) as OwnersBuilding;
        if (building != null && !building.IsSelector)
        {
            building.ShowModalWithView(view, contract);
        }
        else
        {
            IEnumerable<Building> ownersBuildings = GameManager.Buildings.Where(item => item is OwnersBuilding);
            Building selectBuilding = ownersBuildings.Any() ? ownersBuildings.OrderBy(item => item.GetPrice).First() : null;
            MessagesManager.Instance.AddMessageWithBuildOption(LocalizationManager.GetTermTranslation("MESSAGE.OwnerBuilding.DontHaveOwnerBuilding"), selectBuilding);
        }
    }

    public void RegisterTooltip(TooltipAbove tooltip)
    {
        _tooltipsAbove.Add(tooltip);
    }

    public void UnregisterTooltip(TooltipAbove tooltip)
    {
        _tooltipsAbove.Remove(tooltip);
    }

    public bool IsOwnerBuilding()
    {
        // True when any owners building exists in LogisticManager's buildings, even one still
        // shown as a selector.
        var building = LogisticManager.Instance.GetBuildings.FirstOrDefault(item => item is OwnersBuilding);
        return (building != null);
    }

    public void SavedInfo()
    {
        // The saved notice stays for 2.5 real-time seconds, so it is unaffected by a paused time
        // scale.
        StartCoroutine(SavedInfoCoroutine(2.5f));
    }

    private IEnumerator SavedInfoCoroutine(float time)
    {
        Menu.EscInfoShow(true, true, "SavedCorrectInfo");
        yield return new WaitForSecondsRealtime(time);
        Menu.EscInfoShow(false, true, "SavedCorrectInfo");
    }
}
