// Written for the port (the original class was missing): a tab's toggle. It shows its TabContent while on and
// runs OnChanged when switched.
using System;
using UnityEngine;
using UnityEngine.UI;

public class ExtendedToggle : MonoBehaviour
{
    public GameObject TabContent;
    public Action OnChanged;
    private Toggle _toggle;

    public Toggle Toggle
    {
        get
        {
            if (_toggle == null)
            {
                _toggle = GetComponent<Toggle>();
            }
            return _toggle;
        }
    }

    public bool isOn => Toggle.isOn;

    private void Awake()
    {
        Toggle.onValueChanged.AddListener(Changed);
        ShowContent(Toggle.isOn);
    }

    private void Changed(bool value)
    {
        ShowContent(value);
        if (OnChanged != null)
        {
            OnChanged();
        }
    }

    private void ShowContent(bool value)
    {
        if (TabContent != null)
        {
            TabContent.SetActive(value);
        }
    }

    // Switches the tab off (MenuWindow's settings tabs).
    public void Reset()
    {
        Toggle.isOn = false;
        ShowContent(false);
    }
}
