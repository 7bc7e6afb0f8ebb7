/*
 * Edits how one resource is traded: shows its name, icon and current stock, an amount field with
 * step buttons, an infinity switch and an on/off toggle. Every edit ends in SaveChoose, which
 * writes the amount, infinity flag and toggle state to LogisticManager.SetTradeResource. saveInfo
 * stays false until SetData finishes, so applying the initial values through EnableButtons and
 * OnToggleChange writes nothing back.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TradeListItem : MonoBehaviour
{

    [Header("HUD Objects")]
    public Text Name;
    public Text Amount;
    public Image Icon;
    public Image IconOff;
    public InputField TradeAmount;
    public Button ButtonMore;
    public Button ButtonLess;
    public Button ButtonInfy;
    public Toggle ItemToggle;
    public GameObject SellHolder;


    public Resource Resource { get; private set; }
    private System.Action<Resource> _onClick;
    /// <summary>
    /// Never negative: both editing paths reject values below zero.
    /// </summary>
    private int tradeAmount;
    private bool infinityAmount;
    private bool saveInfo = false;

    public void SetData(Resource resource, System.Action<Resource> onClick, int _tradeAmount, bool _infinityAmount, bool _isOn)
    {

        Resource = resource;
        _onClick = onClick;

        // With a null resource, the fields keep their prefab values, but button and toggle styling
        // are still applied.
        if (Resource != null)
        {
            Name.text = Resource.LocalizedName;
            Icon.sprite = Resource.Sprite;
            IconOff.sprite = Resource.Sprite;
            this.tradeAmount = _tradeAmount;
            this.infinityAmount = _infinityAmount;
            ItemToggle.isOn = _isOn;

            // Stock is matched by display name and the first match wins; no match leaves the
            // amount text empty.
            var currentStorage = LogisticManager.Instance.GetAllResources().Where(s => s.Resource.DisplayName == Resource.DisplayName).FirstOrDefault();
            if (currentStorage != null)
            {
                Amount.text = currentStorage.Resource.AmountWithMeasure(currentStorage.Amount, false);
            }
            else
            {
                Amount.text = string.Empty;
            }
            TradeAmount.text = tradeAmount + string.Empty;
        }

        EnableButtons(infinityAmount);
        OnToggleChange();
        saveInfo = true;
    }

    public void Click()
    {
        if (_onClick != null)
        {
            _onClick(Resource);
        }
    }

    public static TradeListItem Instantiate(Transform parent, Resource resource, System.Action<Resource> onClick, int _tradeAmount = 0, bool _infinityAmount = false, bool _isOn = false)
    {
        // Loaded on every call; unlike the staff rows, nothing is cached.
        var prefab = Resources.Load<TradeListItem>("HUD/TradeListItem");
        TradeListItem SLI = GameObject.Instantiate(prefab);
        SLI.transform.SetParent(parent, false);
        SLI.SetData(resource, onClick, _tradeAmount, _infinityAmount, _isOn);

        return SLI;
    }

    /// <summary>
    /// From 3, a step of -5 gives -2 and is ignored, leaving 3; a step of -3 gives 0 and is kept.
    /// </summary>
    public void ChangeValue(int number)
    {
        int result = tradeAmount + number;

        if (result < 0)
        {
            return;
        }

        this.tradeAmount = result;
        TradeAmount.text = tradeAmount + string.Empty;

        SaveChoose();
    }

    public void ChangeValueInput()
    {
        int number;
        var parser = int.TryParse(TradeAmount.text, out number);

        // Text such as "abc" or "-4" resets the field to "0" but leaves tradeAmount and the saved
        // value unchanged.
        if (!parser || number < 0)
        {
            TradeAmount.text = 0 + string.Empty;
            return;
        }

        this.tradeAmount = number;
        TradeAmount.text = tradeAmount + string.Empty;

        SaveChoose();
    }

    public void SetInfinity()
    {
        // Flips the flag and passes the new value to EnableButtons.
        EnableButtons(this.infinityAmount = !this.infinityAmount);
        SaveChoose();
    }

    public void SaveChoose()
    {
        if (!saveInfo)
        {
            return;
        }

        var active = ItemToggle.isOn;
        LogisticManager.Instance.SetTradeResource(Resource, tradeAmount, infinityAmount, active);
    }

    /// <summary>
    /// The parameter shadows the field. With infinity on, the step buttons and the field are
    /// disabled and dimmed to 0.25 alpha, and the infinity button turns green.
    /// </summary>
    public void EnableButtons(bool infinityAmount)
    {
        if (infinityAmount)
        {
            ButtonLess.interactable = false;
            ButtonLess.GetComponent<CanvasGroup>().alpha = 0.25f;
            ButtonMore.interactable = false;
            ButtonMore.GetComponent<CanvasGroup>().alpha = 0.25f;
            TradeAmount.interactable = false;
            TradeAmount.GetComponent<CanvasGroup>().alpha = 0.25f;
            ButtonInfy.image.color = Color.green;
            ButtonInfy.GetComponentInChildren<Text>().color = Color.green;
        }
        else
        {
            ButtonLess.interactable = true;
            ButtonLess.GetComponent<CanvasGroup>().alpha = 1f;
            ButtonMore.interactable = true;
            ButtonMore.GetComponent<CanvasGroup>().alpha = 1f;
            TradeAmount.interactable = true;
            TradeAmount.GetComponent<CanvasGroup>().alpha = 1f;
            ButtonInfy.image.color = Color.white;
            ButtonInfy.GetComponentInChildren<Text>().color = Color.white;
        }

        // The field shows the literal "infinity" while the flag is on and the numeric amount
        // otherwise.
        if (infinityAmount)
        {
            TradeAmount.text = "infinity";
        }
        else
        {
            TradeAmount.text = tradeAmount + string.Empty;
        }
    }

    public void OnToggleChange()
    {
        // When switched off, the sell controls fade to 0.25 alpha and stop receiving clicks; the
        // state is also copied onto the Toggle on the icon's parent.
        var isOn = ItemToggle.isOn;
        var canvas = SellHolder.GetComponent<CanvasGroup>();
        canvas.alpha = isOn ? 1 : 0.25f;
        canvas.blocksRaycasts = isOn;
        Icon.transform.parent.GetComponent<Toggle>().isOn = isOn;

        SaveChoose();
    }
}
