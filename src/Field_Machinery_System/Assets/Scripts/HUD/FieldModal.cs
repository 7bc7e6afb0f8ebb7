/*
 * Drives the info panel for one field. Opening it draws an outline around the field, or around
 * every mesh of its glasshouse. A coroutine started from SetData then updates every gauge, label,
 * button state and working list once per frame for as long as the modal exists. The button
 * handlers send each chosen operation through FieldAction into a separate action modal, and ask
 * first when the current crop would be destroyed. Field.ModalActive is set in Show and cleared in
 * OnDestroy, and Instantiate checks it so it won't open a second panel for a field that already
 * has one. InterruptCurrentTask either asks the logistic call working on the field to stop, or
 * rolls the field's state back directly.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System;
using Assets.Scripts;
using Assets.Scripts.Models;
using System.Linq;
using System.Collections.Generic;
using I2.Loc;
using cakeslice;

public partial class FieldModal : BuildingModal
{
    [Header("HUD Objects")]
    public Text Size;
    public Text Status;
    public Text Plant;
    public Image PlantIcon;
    public Image Humidity;
    public Image Fertilizing;
    public Image Plowed;
    public Image Recultivated;
    public Image OverallHealth;
    public Image HerbsWarning;
    public Image FungsWarning;
    public Image InsectsWarning;
    public Image WaterWarning;
    public Image HerbsSprayed;
    public Image FungsSprayed;
    public Image InsectsSprayed;
    public Color GoodColor;
    public Color WrongColor;
    public Button SowBtn;
    public Button CultivateBtn;
    public Button PlowBtn;
    public Button HarvestBtn;
    public Button WateringBtn;
    public Button FertilizingBtn;
    public Button SprayingBtn;
    public Button BalerBtn;
    public Button CollectingBalesBtn;
    public GameObject ProgressBar;
    public Image ProgressBarInner;
    public Text Message;
    public Text StatusWorking;
    public Text GrowthLeft;
    public GameObject ActionsMenu;
    public GameObject InfoWindow;
    public GameObject FieldWorking;
    public Transform WorkingList;
    public ScrollRect WorkingListScroll;
    public Transform InfoWindowList;
    public Button AutowateringUpgrade;

    /// <summary>
    /// The field this panel shows. It is set in Show and again by SetData, and OnDestroy reads it
    /// to remove its outlines and clear its ModalActive flag.
    /// </summary>
    private Assets.Scripts.Field _field;
    /// <summary>
    /// The sprite the prefab's PlantIcon starts with. It is captured in Show before Refresh can
    /// overwrite it, and put back whenever the field has no plant.
    /// </summary>
    private Sprite _defSprite;
    /// <summary>
    /// Snapshots of the field's working machines and staff, taken in Show and re-read by
    /// RefreshModal. The working list is built from these snapshots, not from live queries.
    /// </summary>
    private List<Machine> _machines;
    private List<Staff> _staff;
    /// <summary>
    /// True while ShowWorkingStaffCoroutine is filling the working list, so Refresh does not start
    /// another fill on a later frame.
    /// </summary>
    private bool _staffList;

    /// <summary>
    /// Loaded from Resources on the first Instantiate call and shared by all instances.
    /// </summary>
    private static FieldModal prefab;

    public bool ActionModalActive;

    public Assets.Scripts.Field Field
    {
        get { return _field; }
    }

    /// <summary>
    /// Open fields hide the whole auto-watering upgrade group. Glasshouses that already own the
    /// upgrade hide only the button itself. The field, the snapshots and ModalActive are all
    /// assigned before SetData starts the refresh loop.
    /// </summary>
    public void Show(Assets.Scripts.Field field)
    {
        if (field.IsGlassHouse == false)
        {
            AutowateringUpgrade.transform.parent.gameObject.SetActive(false);
        }
        else if (field.GlassHouse.HasUpgrade("autowatering"))
        {
            AutowateringUpgrade.gameObject.SetActive(false);
        }

        _field = field;
        _staff = field.GetStaff();
        _machines = field.GetWorkingMachines();
        _defSprite = PlantIcon.sprite;
        _field.ModalActive = true;
        SetData(field);
        Show();

        if (_field.IsGlassHouse)
        {
            foreach (var i in _field.GlassHouse.gameObject.GetComponentsInChildren<MeshRenderer>())
            {
                // An outline is added to each child mesh renderer's object so the whole glasshouse
                // is highlighted; OnDestroy removes them again.
                i.gameObject.AddComponent<Outline>().color = 2;
            }
        }
        else
        {
            _field.gameObject.AddComponent<Outline>().color = 2;
        }
    }

    /// <summary>
    /// Returns without creating anything when the field already has an open panel, which keeps the
    /// outlines and ModalActive tied to a single modal.
    /// </summary>
    public static void Instantiate(Assets.Scripts.Field f)
    {
        if (prefab == null)
        {
            prefab = Resources.Load<FieldModal>("HUD/FieldModal");
        }

        if (f.ModalActive)
        {
            return;
        }
        var obj = Instantiate(prefab) as FieldModal;
        obj.Show(f);
    }

    public override void ShowOnMap()
    {
        GameManager.CameraController.MoveCamera(_field.transform, false);
    }

    public void SetData(Assets.Scripts.Field field)
    {
        _field = field;
        // Refresh loops until this component is destroyed, because Unity stops a MonoBehaviour's
        // coroutines along with it.
        StartCoroutine(Refresh());
    }

    public void SetHeight(int num)
    {
        // The width stays 350 and num indexes dynamicModalHeight, so 0 gives 600 and 1 gives 620.
        // A num outside 0..2 throws IndexOutOfRangeException.
        GetComponent<RectTransform>().sizeDelta = new Vector3(350, dynamicModalHeight[num]);
    }

    private void Update()
    {
        base.Update();

        // Tab cycles through fields only on an unpinned panel. The camera moves to the next field
        // from LogisticManager, that field's modal is opened, and this one closes. A null next
        // field leaves everything as it is.
        if (!IsPinned)
        {
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                var nextField = LogisticManager.Instance.GetNextField(_field);

                if (nextField == null)
                {
                    return;
                }
                GameManager.CameraController.MoveCamera(nextField.transform.position);
                nextField.ShowModal();
                Close();
            }
        }
    }
    /// <summary>
    /// Panel heights used by SetHeight; Refresh picks index 1 while the message line is visible and
    /// 0 otherwise.
    /// </summary>
    float[] dynamicModalHeight = {600, 620, 647};
    IEnumerator Refresh()
    {
        // Field Size
        Size.text = string.Format("{0}x{1}m | {2} ha",
            _field.FieldSize.x,
            _field.FieldSize.y,
            _field.FieldSizeInHa);

        // Runs once per frame, with yield return null near the end, until the modal is destroyed.
        // The size label above is written only once.
        while (true)
        {
            // Pest Warnings
            HerbsWarning.gameObject.SetActive(_field.HasHerbs);
            FungsWarning.gameObject.SetActive(_field.HasFungs);
            InsectsWarning.gameObject.SetActive(_field.HasInsects);
            // A dried field and a guided field raise the same water warning; the tooltip set below
            // tells which case applies.
            WaterWarning.gameObject.SetActive(_field.IsDried || _field.IsGuided);
            // A spray icon shows once the matching spray level exceeds 0.5.
            HerbsSprayed.gameObject.SetActive(_field.IsSprayedHerbs > 0.5f);
            FungsSprayed.gameObject.SetActive(_field.IsSprayedFungs > 0.5f);
            InsectsSprayed.gameObject.SetActive(_field.IsSprayedInsects > 0.5f);

            if (WaterWarning.gameObject.activeSelf)
            {
                // When the field is both dried and guided, the dried tooltip key wins.
                WaterWarning.gameObject.GetComponent<TooltipInvoker>().Text = _field.IsDried ? "FieldDried" : "FieldGuided";
            }
            
            // Humidity
            Humidity.fillAmount = _field.HumidityClamped;
            // The lerp factor is 1 - fill, so a full gauge is GoodColor and an empty one is
            // WrongColor. For example, humidity 0.8 gives a factor of 0.2, which is mostly
            // GoodColor. Dried or guided fields then override the color with WrongColor.
            Humidity.color = Color.Lerp(GoodColor, WrongColor, 1 - Humidity.fillAmount);

            if (_field.IsDried || _field.IsGuided)
            {
                Humidity.color = WrongColor;
            }

            // state info
            Status.text = _field.LocalizedState;

            // The perennial suffix is added after the localized state only when the seed resource
            // has a plant marked Perennial.
            if(_field.GetSeedResource() != null && _field.GetSeedResource().Plant != null && _field.GetSeedResource().Plant.Perennial)
            {
                Status.text += " - " + LocalizationManager.GetTermTranslation("PlantPerennial");
            }

            // Fertilized
            Fertilizing.fillAmount = _field.FertilizedQuality;
            // The fill is multiplied by 5 before clamping, so the color reaches GoodColor at 0.2
            // fertilization. For example, 0.1 gives a factor of 0.5, halfway between the two
            // colors.
            Fertilizing.color = Color.Lerp(WrongColor, GoodColor, Mathf.Clamp01(Fertilizing.fillAmount * 5));

            // Quality
            OverallHealth.fillAmount = _field.Quality;
            OverallHealth.color = Color.Lerp(WrongColor, GoodColor, OverallHealth.fillAmount);

            // Plowed
            Plowed.fillAmount = _field.PlowedQuality;
            Plowed.color = Color.Lerp(WrongColor, GoodColor, Plowed.fillAmount);

            // Cultivated
            Recultivated.fillAmount = _field.CultivatedQuality;
            Recultivated.color = Color.Lerp(WrongColor, GoodColor, Recultivated.fillAmount);

            // Plant
            string bName = Field.IsGlassHouse ? LocalizationManager.GetTermTranslation("BUILDING.Glasshouse") : LocalizationManager.GetTermTranslation("FieldHeader");
            // The title is the localized building term plus the field counter. The product name
            // and icon are added only when the plant has a product. With no plant, the default
            // sprite comes back. With a plant but no product, the icon is left unchanged.
            bName += " " + Field.Counter;
            if (_field.Resource != null && _field.Resource.Plant != null)
            {
                Plant.text = bName;
                if (_field.Resource.Plant.Product != null)
                {
                    Plant.text = bName + " - " + _field.Resource.Plant.Product.LocalizedName;
                    PlantIcon.sprite = _field.Resource.Plant.Product.Sprite;
                }
            }
            else
            {
                Plant.text = bName;
                PlantIcon.sprite = _defSprite;
            }

            // FreeToWork
            bool canWork = TimeManager.Instance.CanWorkOnField || Field.IsGlassHouse;

            // Glasshouses ignore TimeManager's working-hours limit. Every button is re-enabled
            // each frame and then switched off by the rules below, so a button is freed on the
            // next pass once its rule stops matching. Glasshouses hide the spraying, baling and
            // bale-collecting buttons, but their interactable flags are still set.
            SowBtn.interactable = true;
            CultivateBtn.interactable = true;
            PlowBtn.interactable = true;
            HarvestBtn.interactable = true;
            WateringBtn.interactable = true;
            FertilizingBtn.interactable = true;
            if (Field.IsGlassHouse)
            {
                SprayingBtn.gameObject.SetActive(false);
                BalerBtn.gameObject.SetActive(false);
                CollectingBalesBtn.gameObject.SetActive(false);
            }
            SprayingBtn.interactable = true;
            BalerBtn.interactable = true;
            CollectingBalesBtn.interactable = true;

            // A running job locks every action.
            if (_field.JobWorking)
            {
                SowBtn.interactable = false;
                CultivateBtn.interactable = false;
                PlowBtn.interactable = false;
                HarvestBtn.interactable = false;
                WateringBtn.interactable = false;
                FertilizingBtn.interactable = false;
                SprayingBtn.interactable = false;
                BalerBtn.interactable = false;
                CollectingBalesBtn.interactable = false;
            }
            else if (!DevelopementHelper.Instance.DisableTenkokuDynamic && !canWork)
            {
                // Outside working hours, unless DisableTenkokuDynamic is set, every action is
                // locked except Harvest, and Harvest stays enabled only while the field is
                // Fruiting.
                SowBtn.interactable = false;
                CultivateBtn.interactable = false;
                PlowBtn.interactable = false;
                WateringBtn.interactable = false;
                FertilizingBtn.interactable = false;
                SprayingBtn.interactable = false;
                BalerBtn.interactable = false;
                CollectingBalesBtn.interactable = false;
                if (Field.State != FieldState.Fruiting)
                {
                    HarvestBtn.interactable = false;
                }
            }
            else
            {
                if (_field.State != FieldState.Growth && _field.State != FieldState.Seeding && _field.State != FieldState.Seeding)
                {
                    WateringBtn.interactable = false;
                }

                // Relational comparisons use the numeric values of FieldState, so they depend on
                // the order in which its members are declared.
                if (_field.State > FieldState.Growth)
                {
                    CultivateBtn.interactable = false;
                    PlowBtn.interactable = false;
                }
                if (_field.State > FieldState.Growth)
                {
                    FertilizingBtn.interactable = false;
                }
                if (_field.State >= FieldState.Seeding)
                {
                    SowBtn.interactable = false;
                }
                if (_field.State != FieldState.Growth)
                {
                    SprayingBtn.interactable = false;
                }
                if (_field.State != FieldState.Fruiting)
                {
                    HarvestBtn.interactable = false;
                }
                // && binds tighter than ||, so Baling stays enabled only in state Cut while some
                // hay or hay piles remain. CollectingBales below follows the same pattern with
                // state Bales and remaining bales or hay piles.
                if ((_field.State != FieldState.Cut) || (_field.Hay.Count <= 0) && (_field.HayPiles.Count <= 0))
                {
                    BalerBtn.interactable = false;
                }
                if ((_field.State != FieldState.Bales) || (_field.Bales.Count <= 0) && (_field.HayPiles.Count <= 0))
                {
                    CollectingBalesBtn.interactable = false;
                }
                // Outside CollectedBales, this turns Cultivate and Plow back on after the checks
                // above. In CollectedBales, the steps below re-enable CollectingBales while bales
                // or piles remain, and re-enable Cultivate and Plow when either count is zero.
                if (_field.State != FieldState.CollectedBales)
                {
                    CultivateBtn.interactable = true;
                    PlowBtn.interactable = true;
                }
                if (_field.State == FieldState.CollectedBales)
                {
                    if (_field.Bales.Count > 0 || _field.HayPiles.Count > 0)
                    {
                        CollectingBalesBtn.interactable = true;
                    }
                }

                if (_field.State == FieldState.CollectedBales)
                {
                    if (_field.Bales.Count == 0 || _field.HayPiles.Count == 0)
                    {
                        CultivateBtn.interactable = true;
                        PlowBtn.interactable = true;
                    }
                }
            }

            // A Spraying button that survived the state rules also needs at least one of the three
            // spraying resources to be buyable.
            if (SprayingBtn.IsInteractable())
            {
                SprayingBtn.interactable = Scenerio.CanBuyResource("SprayingInsects") || Scenerio.CanBuyResource("SprayingWeed") || Scenerio.CanBuyResource("SprayingFungus");
            }

            // An idle field that still has hay, piles, bales or planted rows cannot be sown or
            // fertilized while any of these remain.
            if (_field.State == FieldState.None)
            {
                if (_field.Hay.Count > 0 || _field.HayPiles.Count > 0 || _field.Bales.Count > 0 || _field.PlantsInRows.Any())
                {
                    SowBtn.interactable = false;
                    FertilizingBtn.interactable = false;
                }
            }

            // Progress bar
            if (Field.Progress > 0 || 
                Field.State == FieldState.Growth ||
                Field.State == FieldState.Watering ||
                Field.State == FieldState.Spraying || 
                Field.State == FieldState.Cultivating ||
                Field.State == FieldState.Plowing ||
                Field.State == FieldState.Raking ||
                Field.State == FieldState.Fertilizing ||
                Field.State == FieldState.CollectingBales ||
                Field.State == FieldState.Baling ||
                Field.State == FieldState.Harvesting)
            {
                // The bar appears whenever progress is positive, or while the field is in one of
                // the listed working or growing states even at zero progress.
                ProgressBar.SetActive(true);
                ProgressBarInner.fillAmount = Field.Progress;
            }
            else
            {
                ProgressBar.SetActive(false);
            }

            // Messages
            if (!string.IsNullOrEmpty(Field.WarningMessage) || (!Field.IsGlassHouse && SeasonsManager.Instance.CurrentSeason == Season.Winter))
            {
                // Winter on an open field takes precedence over the field's own warning message;
                // glasshouses never get the winter text.
                Message.gameObject.SetActive(true);

                if (SeasonsManager.Instance.CurrentSeason == Season.Winter)
                {
                    if (!Field.IsGlassHouse)
                    {
                        Message.text = LocalizationManager.GetTermTranslation("MESSAGE.Field.Winter");
                    }
                }
                else
                {
                    Message.text = LocalizationManager.GetTermTranslation(Field.WarningMessage);
                }
            }
            else
            {
                Message.gameObject.SetActive(false);
            }

            // While no work is running the action buttons show; otherwise the working section
            // replaces them.
            if (FieldIsFreeToWork())
            {
                ActionsMenu.SetActive(true);
                FieldWorking.SetActive(false);
            }
            else
            {
                StatusWorking.text = _field.LocalizedState;
                // On the frame the working section first becomes visible, its list is emptied and
                // the staff and machine snapshots are re-read.
                if (!FieldWorking.activeSelf)
                {
                    MonoBehaviourHelpers.RemoveAllChilds(WorkingList);
                    RefreshModal();
                }
                
                ActionsMenu.SetActive(false);
                FieldWorking.SetActive(true);
                // The list is rebuilt while it has fewer rows than there are staff and no fill is
                // already running. ShowWorkingStaff goes first because its coroutine clears the
                // list synchronously, up to its first yield, before the machine rows are added.
                if (WorkingList.childCount < _staff.Count && !_staffList)
                {
                    ShowWorkingStaff();
                    ShowWorkingMachines();
                }
            }

            if (Field.Resource != null && Field.State == FieldState.Growth)
            {
                var plant = Field.Resource.Plant;
                // The remaining growth time is GrowingTime times (1 - Growth), rounded up. For
                // example, GrowingTime 10 and Growth 0.35 give 6.5, shown as 7. Full growth gives
                // 0 and hides the label.
                var age = Mathf.CeilToInt(Mathf.Max(0, plant.GrowingTime - Field.Growth * plant.GrowingTime));
                if (age == 0)
                {
                    GrowthLeft.gameObject.SetActive(false);
                }
                else
                {
                    GrowthLeft.text = string.Format(LocalizationManager.GetTermTranslation("GrowthLeft"), age);
                    GrowthLeft.gameObject.SetActive(true);
                }
            }
            else
            {
                GrowthLeft.gameObject.SetActive(false);
            }

            int heightNum = 0;
            if (Message.gameObject.activeSelf)
            {
                heightNum = 1;
            }

            SetHeight(heightNum);

            // Auto-watering glasshouses never allow manual watering; the same check is repeated
            // after the yield.
            if (Field.IsGlassHouse && Field.GlassHouse.HasUpgrade("autowatering"))
            {
                WateringBtn.interactable = false;
            }

            yield return null;

            // After the frame's yield, the upgrade button is hidden once the upgrade is bought.
            // Otherwise it is enabled only when cash covers the price, which is also written on
            // its label.
            if (Field.IsGlassHouse)
            {
                if (Field.GlassHouse.HasUpgrade("autowatering"))
                {
                    WateringBtn.interactable = false;
                    AutowateringUpgrade.gameObject.SetActive(false);
                }
                else
                {
                    AutowateringUpgrade.interactable = Wallet.Instance.Cash >= GlasshouseBuilding.AutoWateringUpgradePrice;
                    AutowateringUpgrade.GetComponentInChildren<Text>().text = GlasshouseBuilding.AutoWateringUpgradePrice.ToString();
                }
            }
        }
    }

    /// <summary>
    /// Chooses between the action menu and the working section. It returns false for each
    /// active-work state listed, and true for every other state and whenever the work was
    /// interrupted.
    /// </summary>
    public bool FieldIsFreeToWork()
    {
        // When the task was interrupted we don't want to show the FieldWorking section
	    if(Field.WorkInterrupted)
	    {
    	    return true;
	    }
    
        switch (_field.State)
        {
            case FieldState.Fertilizing:
                return false;
            case FieldState.Plowing:
                return false;
            case FieldState.Cultivating:
                return false;
            case FieldState.Seeding:
                return false;
            case FieldState.Seedling:
                return false;
            case FieldState.Watering:
                return false;
            case FieldState.Spraying:
                return false;
            case FieldState.Harvesting:
                return false;
            case FieldState.Raking:
                return false;
            case FieldState.Baling:
                return false;
            case FieldState.CollectingBales:
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// Every action button goes through FieldActionModal, which receives this panel and the action
    /// type.
    /// </summary>
    public void FieldAction(FieldActionType action)
    {
        FieldActionModal.Instantiate(this,action);
    }

    public void Sowing()
    {
        FieldAction(FieldActionType.Sowing);
    }

    /// <summary>
    /// If a plant with a product is on the field, the player must confirm first in a dialog showing
    /// the product's localized name. Otherwise the action modal opens right away.
    /// </summary>
    public void Plowing()
    {
        if ((Field.Resource != null) && (Field.Resource.Plant != null) && (Field.Resource.Plant.Product != null))
        {
            string msg = string.Format(LocalizationManager.GetTermTranslation("DestroyFieldQuestionBody"), Field.Resource.Plant.Product.LocalizedName);
            QuestionModal.Choose("DestroyFieldQuestionHeader", msg, () => FieldAction(FieldActionType.Plowing), null, true);
        }
        else
        {
            FieldAction(FieldActionType.Plowing);
        }
    }

    /// <summary>
    /// Same confirmation flow as Plowing, applied to cultivation.
    /// </summary>
    public void Cultivating()
    {
        if ((Field.Resource != null) && (Field.Resource.Plant != null) && (Field.Resource.Plant.Product != null))
        {
            string msg = string.Format(LocalizationManager.GetTermTranslation("DestroyFieldQuestionBody"), Field.Resource.Plant.Product.LocalizedName);
            QuestionModal.Choose("DestroyFieldQuestionHeader", msg, () => FieldAction(FieldActionType.Cultivating), null, true);
        }
        else
        {
            FieldAction(FieldActionType.Cultivating);
        }
    }

    public void Fertilize()
    {
        FieldAction(FieldActionType.Fertilizing);
    }

    public void Spraying()
    {
        FieldAction(FieldActionType.Spraying);
    }

    public void Watering()
    {
        FieldAction(FieldActionType.Watering);
    }

    public void Baling()
    {
        FieldAction(FieldActionType.Baling);
    }

    public void Harvesting()
    {
        FieldAction(FieldActionType.Harvesting);
    }

    public void CollectingBales()
    {
        FieldAction(FieldActionType.CollectingBales);
    }

    /// <summary>
    /// _staffList is set before the coroutine starts, so Refresh sees the fill as running in the
    /// same frame.
    /// </summary>
    public void ShowWorkingStaff()
    {
        _staffList = true;
        StartCoroutine(ShowWorkingStaffCoroutine());
    }

    /// <summary>
    /// Rebuilds the staff rows one per frame, then scrolls the list back to the top and clears
    /// _staffList. A null staff list only does the scroll and clears the flag.
    /// </summary>
    IEnumerator ShowWorkingStaffCoroutine()
    {
        if (_staff != null)
        {
            foreach (Transform child in WorkingList)
            {
                Destroy(child.gameObject);
            }
            for (var i = 0; i < _staff.Count; i++)
            {
                StaffWorkingListItem.Instantiate(WorkingList, _staff[i], null);
                yield return new WaitForEndOfFrame();
            }           
        }
        yield return new WaitForEndOfFrame();
        WorkingListScroll.verticalNormalizedPosition = 1;
        _staffList = false;
    }

    /// <summary>
    /// Clicking a machine row opens that machine's own modal.
    /// </summary>
    void ChooseMachineInner(Machine machine)
    {
        machine.ShowModal();
    }

    /// <summary>
    /// Machine rows are all added in one pass, each with ChooseMachineInner as its click handler.
    /// </summary>
    private void ShowWorkingMachines()
    {
        for (int i = 0; i < _machines.Count; i++)
        {
            MachineListItem.Instantiate(WorkingList, _machines[i], ChooseMachineInner);
        }
    }

    /// <summary>
    /// Re-reads staff and working machines from the field; Refresh calls it when the working
    /// section becomes visible.
    /// </summary>
    public void RefreshModal()
    {
        _staff = _field.GetStaff();
        _machines = _field.GetWorkingMachines();
    }

    /// <summary>
    /// If a logistic call is listening on this field, the player confirms first. The message key is
    /// InterruptWork plus the state name, for example InterruptWorkPlowing, with Baling mapped to
    /// InterruptWorkBalling. WorkInterrupted is set before Interrupt so FieldIsFreeToWork brings
    /// the action menu back.
    /// </summary>
    public void InterruptCurrentTask()
    {
        var currentAction =
            LogisticManager.Instance.Calls.FirstOrDefault(
                item => item.ListenerObject != null && item.ListenerObject.GetMonoBehaviour() == Field);
        if (currentAction != null)
        {
            QuestionModal.Choose("InterruptWork",
                Field.State == FieldState.Baling ? "InterruptWorkBalling" : "InterruptWork" + Field.State,
                () =>
                {
                    Field.WorkInterrupted = true;
                    currentAction.Interrupt();
                }, null, false);
        }
        else
        {
            // If movement was interrupted we should kill current action by states
            Field.JobWorking = false;

            // Without a call, the state is rolled back directly. Field work returns to Growth when
            // a resource is set, and to None otherwise. Raking and Baling go back to Cut,
            // CollectingBales goes back to Bales, and Seeding and Seedling go to Growth. Any other
            // state stays as it is.
            switch (Field.State)
            {
                case FieldState.Plowing:
                case FieldState.Cultivating:
                case FieldState.Fertilizing:
                case FieldState.Watering:
                case FieldState.Spraying:
                case FieldState.Harvesting:

                    if(Field.Resource != null)
                    {
                        Field.State = FieldState.Growth;
                    }
                    else
                    {
                        Field.State = FieldState.None;
                    }                

                    break;
                case FieldState.Raking:
                case FieldState.Baling:
                    Field.State = FieldState.Cut;
                    break;
                case FieldState.CollectingBales:
                    Field.State = FieldState.Bales;
                    break;
                case FieldState.Seeding:
                case FieldState.Seedling:
                    Field.State = FieldState.Growth;
                    break;
            }
        }
    }

    /// <summary>
    /// A modal that never received a field has no outlines or flag to undo.
    /// </summary>
    private void OnDestroy()
    {
        if (_field == null)
        {
            return;
        }

        // Destroy Outlines
        if (_field.IsGlassHouse)
        {
            var outlines = _field.GlassHouse.GetComponentsInChildren<Outline>();
            foreach (var outline in outlines)
            {
                Destroy(outline);
            }
        }
        else
        {
            var outlines = _field.GetComponentsInChildren<Outline>();
            foreach (var outline in outlines)
            {
                // On open fields, outlines under an ExternalBird are kept and every other outline
                // on the field is removed.
                var exBird = outline.GetComponentInParent<ExternalBird>();
                if (exBird == null)
                {
                    Destroy(outline);
                }
            }
        }

        // Clearing the flag lets Instantiate open a new panel for this field.
        _field.ModalActive = false;
    }

    /// <summary>
    /// Open fields never report an upgrade.
    /// </summary>
    public bool HasUpgrade(string name)
    {
        if (!Field.IsGlassHouse)
        {
            return false;
        }

        return Field.GlassHouse.HasUpgrade(name);
    }

    /// <summary>
    /// Does nothing unless cash is at least the auto-watering upgrade price. After adding, the
    /// upgrade button is hidden once auto-watering is present.
    /// </summary>
    public void AddUpgrade(string name)
    {
        if (Wallet.Instance.Cash < GlasshouseBuilding.AutoWateringUpgradePrice)
        {
            return;
        }
        Field.GlassHouse.AddUpgrade(name);

        if (Field.IsGlassHouse && Field.GlassHouse.HasUpgrade("autowatering"))
        {
            AutowateringUpgrade.gameObject.SetActive(false);
        }
    }
}
