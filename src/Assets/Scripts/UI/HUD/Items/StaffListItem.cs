/*
 * Draws one staff member as a list row and keeps it current. Instantiate loads the prefab once
 * into a static cache, parents the clone and calls SetData right away, so Staff and the display
 * flags are set before Unity runs Start. SetData fills the name, head, shirt colour, abilities,
 * energy, wage and an optional seasonal hire date. Start then launches a coroutine that re-reads
 * energy and the staff's current action every second, resizing the row when an action line appears
 * or disappears. Click forwards the staff to the caller's callback or opens StaffModal.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class StaffListItem : MonoBehaviour
{
    public Color SelectionColor;

    [Header("HUD Objects")]
    public Image Icon;
    public Image ShirtIcon;
    public Text NameSurname;
    public Text Wage;
    public GameObject AbilitiesContainer;
    public Image Background;
    public Image EnduranceBar;
    public GameObject ExhaustedPanel;
    public Text HireTo;
    public LayoutElement layoutElement;
    public RectTransform InfoContainerRectT;

    public GameObject ActionContainer;
    public Image ActionIcon;
    public Text ActionText;
    public GameObject ClearGameObject;

    private System.Action<Staff> _onClick;
    private System.Action<bool> _onClickClearStaff;

    /// <summary>
    /// Gates the action line: CheckForAction shows it only when this is true and the staff reports
    /// a current action.
    /// </summary>
    private bool ShowAction;
    private bool StaffPicker;
    private bool WorkingInBuilding;
    public Staff Staff { get; private set; }

    public void Start()
    {
        // The coroutine reads Staff at once, so it depends on SetData having run first, which
        // Instantiate ensures.
        StartCoroutine(RefreshCoroutine());
    }

    public void SetData(Staff staff, System.Action<Staff> onClick, System.Action<bool> onClickClearStaff, bool showExhaustedPanel, bool showHireTime, bool showAction, bool staffPicker, bool workingInBuilding)
    {
        Staff = staff;
        _onClick = onClick;
        _onClickClearStaff = onClickClearStaff;
        WorkingInBuilding = workingInBuilding;

        NameSurname.text = Staff.FullName;
        ShowAction = showAction;
        StaffPicker = staffPicker;
        // Without a head, the prefab's default icon sprite stays.
        if (staff.Head != null)
        {
            Icon.sprite = staff.Head.Icon;
        }
        ShirtIcon.color = staff.ShirtColor;
        ExhaustedPanel.SetActive(showExhaustedPanel);
        ClearGameObject.SetActive(StaffPicker);

        if (!showExhaustedPanel)
        {
            // The offset is added rather than assigned, so each SetData call on the same row moves
            // the name's right edge another 40 units.
            NameSurname.GetComponent<RectTransform>().offsetMax += new Vector2(40, 0);
        }

        // Existing ability items in the container are reused in order. Once abilities outnumber
        // them, extra items are cloned from the first, so the prefab must contain at least one.
        AbilitiesListItem2[] abs = AbilitiesContainer.GetComponentsInChildren<AbilitiesListItem2>();
        // Sorted by ability name, descending: abilities named "Cooking" and "Driving" fill slots 0
        // and 1 as Driving, then Cooking.
        var staffAbilities = Staff.Abilities.OrderByDescending(item => item.Key.Name).ToList();
        for (int i = 0; i < staffAbilities.Count; i++)
        {
            AbilitiesListItem2 ab = null;
            if (i >= abs.Length)
            {
                ab = GameObject.Instantiate(abs[0]);
                ab.transform.SetParent(AbilitiesContainer.transform, false);
            }
            else
            {
                ab = abs[i];
            }
            ab.SetData(Staff, staffAbilities[i].Key);
        }

        EnduranceBar.fillAmount = staff.Energy;

        // "#,0" groups thousands and prints zero as "0"; the separator comes from
        // GameManager.NumberFormatter.
        Wage.text = staff.Wage.ToString("#,0", GameManager.NumberFormatter);
        if (staff.IsSeason && showHireTime)
        {
            HireTo.gameObject.SetActive(true);
            HireTo.text = I2.Loc.LocalizationManager.GetTermTranslation("SeasonsHireTo") + TimeManager.DateToString(staff.SeasonsWorkingTo, false);
        }
        else
        {
            HireTo.gameObject.SetActive(false);
        }

        // In picker mode, a staff member not working in a building never shows the exhausted
        // panel, overriding showExhaustedPanel. The name offset above was already decided from the
        // flag.
        if (!WorkingInBuilding && StaffPicker)
        {
            ExhaustedPanel.SetActive(false);
        }
    }

    /// <summary>
    /// Runs until the row is disabled or destroyed, either of which stops its coroutines.
    /// </summary>
    private IEnumerator RefreshCoroutine()
    {
        while (true)
        {
            EnduranceBar.fillAmount = Staff.Energy;

            CheckForAction();
            yield return new WaitForSeconds(1.0f);
        }
    }

    public void CheckForAction()
    {
        bool currentAction = ShowAction && Staff.StaffCurrentAction();

        if (currentAction)
        {
            // Row height is 86 with an action line and 76 without.
            layoutElement.minHeight = 86;
        }
        else
        {
            layoutElement.minHeight = 76;
        }

        ActionContainer.gameObject.SetActive(currentAction);

        // With an action, the info container's bottom offset becomes 35 and its top inset 5;
        // without one, both are 6.
        var topPoint = currentAction ? 35 : 6;
        var downPoint = currentAction ? 5 : 6;

        InfoContainerRectT.offsetMin = new Vector2(InfoContainerRectT.offsetMin.x, topPoint);
        InfoContainerRectT.offsetMax = new Vector2(InfoContainerRectT.offsetMax.x, -downPoint);

        if (!currentAction)
            return;

        // The term key is "Staff." plus the action value. The building name or field state is
        // appended directly, with no separator.
        string actionText = I2.Loc.LocalizationManager.GetTermTranslation("Staff." + Staff.staffAction);

        // A building wins over a field. With neither, only the term text shows and the icon keeps
        // its previous sprite.
        if (Staff.ActionBuilding != null)
        {
            actionText += Staff.ActionBuilding.DisplayName;
            ActionIcon.sprite = Staff.ActionBuilding.GetIconSmall;
        }
        else if (Staff.ActionField != null)
        {
            actionText += Staff.ActionField.LocalizedState;
            ActionIcon.sprite = Staff.GetStaffWorkingFieldIcon();
        }

        ActionText.text = actionText;
    }

    public void Click()
    {
        // Staff working in a building always open StaffModal, even when a callback was given.
        if (_onClick != null && !WorkingInBuilding)
        {
            _onClick(Staff);
        }
        else
        {
            StaffModal.Instantiate(Staff, null);
        }
    }

    public void ClickClear()
    {
        if (_onClick != null)
        {
            _onClickClearStaff(true);
        }
    }

    public void SetSelected(bool selected)
    {
        if (selected)
        {
            Background.color = SelectionColor;
        }
        else
        {
            Background.color = Color.clear;
        }
    }

    /// <summary>
    /// Shared by every instance and loaded from Resources on first use.
    /// </summary>
    private static StaffListItem _prefab;

    public static StaffListItem Instantiate(Transform parent, Staff staff, System.Action<Staff> onClick, System.Action<bool> ClearStaff = null, bool showExhaustedPanel = true, bool showHireTime = true, bool showAction = false, bool staffPicker = false, bool workingInBuilding = false)
    {
        if (_prefab == null)
        {
            _prefab = Resources.Load<StaffListItem>("HUD/StaffListItem");
        }

        StaffListItem SLI = GameObject.Instantiate(_prefab);
        SLI.transform.SetParent(parent, false);
        SLI.SetData(staff, onClick, ClearStaff, showExhaustedPanel, showHireTime, showAction, staffPicker, workingInBuilding);

        return SLI;
    }
}
