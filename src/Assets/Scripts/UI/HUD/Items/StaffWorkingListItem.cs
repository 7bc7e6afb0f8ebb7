/*
 * Draws a staff member as a compact row with name, head, shirt colour, abilities and an energy bar
 * that Update refreshes every frame. Instantiate caches the prefab from Resources, parents the
 * clone and calls SetData. Click hands the staff to the callback or, when there is none, opens
 * StaffModal.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class StaffWorkingListItem : MonoBehaviour
{
    public Color SelectionColor;

    [Header("HUD Objects")]
    public Image Icon;
    public Image Shirt;
    public Text NameSurname;
    public GameObject AbilitiesContainer;
    public Image Background;
    public Image EnduranceBar;
    public GameObject ExhaustedPanel;

    private System.Action<Staff> _onClick;

    public Staff Staff { get; private set; }

    public void SetData(Staff staff, System.Action<Staff> onClick, bool showExhaustedPanel)
    {
        Staff = staff;
        _onClick = onClick;

        NameSurname.text = Staff.FullName;
        Icon.sprite = staff.Head.Icon;
        Shirt.color = staff.ShirtColor;
        ExhaustedPanel.SetActive(showExhaustedPanel);

        // Added rather than assigned: each SetData call moves the name's right edge another 40
        // units.
        if (!showExhaustedPanel)
        {
            NameSurname.GetComponent<RectTransform>().offsetMax += new Vector2(40, 0);
        }

        // Reuses existing ability items in order and clones the first for any surplus, so the
        // prefab needs at least one. Abilities are sorted by name, descending.
        AbilitiesListItem2[] abs = AbilitiesContainer.GetComponentsInChildren<AbilitiesListItem2>();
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
        // Removes every EventTrigger on this row's own object, so none of the prefab's triggers
        // react on it.
        var triggers = GetComponents<EventTrigger>();
        if (triggers != null)
        {
            foreach (var trigger in triggers)
            {
                Destroy(trigger);
            }
        }
    }

    public void Update()
    {
        // Skips frames before SetData has set Staff.
        if (Staff != null)
        {
            EnduranceBar.fillAmount = Staff.Energy;
        }
    }

    private static StaffWorkingListItem _prefab;

    public static StaffWorkingListItem Instantiate(Transform parent, Staff staff, System.Action<Staff> onClick, bool showExhaustedPanel = true)
    {
        if (_prefab == null)
        {
            _prefab = Resources.Load<StaffWorkingListItem>("HUD/StaffWorkingListItem");
        }

        StaffWorkingListItem SLI = GameObject.Instantiate(_prefab);
        SLI.transform.SetParent(parent, false);
        SLI.SetData(staff, onClick, showExhaustedPanel);

        return SLI;
    }

    public void Click()
    {
        if (_onClick != null)
        {
            _onClick(Staff);
        }
        else
        {
            StaffModal.Instantiate(Staff, null);
        }
    }
}
