/*
 * Lets the player choose an amount of one stored resource and move it between two warehouses.
 * Create loads and caches the prefab, parents a copy under the modal layer and calls Show. Show
 * fills the icon, name and amount and hooks the input field to OnAmountChanged, so each text
 * change is clamped. The minus and plus buttons step the amount once when pressed. While a button
 * is held, Update keeps stepping it in larger increments, driven by the shared countdown
 * _amountButtonTimer. OnMove takes the chosen amount from _baseBuilding and adds it to _building.
 */
using UnityEngine;
using UnityEngine.UI;

public class ResourceMoverModal : Modal {

    public InputField AmountInput;

    public Image Icon;

    public Text Name;

    public Text Amount;

    public Button Move;

    /// <summary>
    /// Destination warehouse, whose free capacity caps the amount; _baseBuilding is the warehouse
    /// the resource is taken from in OnMove.
    /// </summary>
    WarehouseBuilding _building;
    WarehouseBuilding _baseBuilding;
    StoredResource _resource;


    private static ResourceMoverModal _prefab;
    private bool _amountLess;
    private bool _amountMore;
    /// <summary>
    /// Hold countdown, lowered by 0.05 each frame while a button is held. Below _timerStart the
    /// steps are 1, below _timerDec they are a tenth of BaseMarketAmount, and at zero or below they
    /// use whole BaseMarketAmount.
    /// </summary>
    private float _amountButtonTimer = 5f;
    float _timerStart = 4f;
    float _timerDec = 2f;

    public void Show(StoredResource r, WarehouseBuilding b, WarehouseBuilding baseBuilding)
    {
        base.Show(null, true, true);

        _resource = r;
        _building = b;
        _baseBuilding = baseBuilding;

        Icon.sprite = r.Resource.Sprite;
        Name.text = r.Resource.LocalizedName;
        Amount.text = r.Resource.AmountWithMeasure(r.Amount);

        AmountInput.onValueChanged.AddListener((val) =>
        {
            var amount = float.Parse(val);
            OnAmountChanged(amount);
        });

        AmountInput.text = _resource.Resource.CeilAmount(_resource.Amount).ToString();
    }

    public void OnAmountChanged(float value)
    {
        // Caps the request by what is stored and what the destination can hold; for example,
        // asking for 80 with 50 stored and 30 free gives 30.
        var amount = Mathf.Min(value, _resource.Amount, _building.StoredResources.AvailableCapacity);

        AmountInput.text = _resource.Resource.CeilAmount(amount).ToString();
    }

    public void OnMove()
    {


        var amount = float.Parse(AmountInput.text);
        // Take returns the amount actually removed, and only that amount is added to the
        // destination, with the original expiry.
        amount = _baseBuilding.StoredResources.Take(_resource.Resource, amount);
        _building.StoredResources.Add(_resource.Resource, amount, _resource.ExpireDate);

        Close();
    }

    public static ResourceMoverModal Create(StoredResource r, WarehouseBuilding b, WarehouseBuilding baseBuilding)
    {
        if (_prefab == null)
            _prefab = Resources.Load<ResourceMoverModal>("HUD/ResourceMoverModal");

        var obj = Instantiate(_prefab);
        obj.transform.SetParent(GameManager.UIModelView.Modals, false);

        obj.Show(r, b, baseBuilding);

        return obj;
    }

    public void AmountLessPointerDown()
    {
        _amountLess = true;

        var amount = float.Parse(AmountInput.text);

        // A fractional value drops to its whole part and a whole value goes down by one, never
        // below 1. So 3.4 gives 3, 3 gives 2 and 1 stays 1.
        if (amount % 1 > 0)
            amount = Mathf.Floor(amount);
        else amount--;

        amount = Mathf.Max(1, amount);

        AmountInput.text = amount.ToString();
    }

    public void AmountLessPointerUp()
    {
        _amountLess = false;
    }

    public void AmountMorePointerDown()
    {
        _amountMore = true;
        var amount = float.Parse(AmountInput.text);
        amount += 1;

        OnAmountChanged(amount);
    }

    public void AmountMorePointerUp()
    {
        _amountMore = false;
    }

    public void OnMaxButton()
    {
        var amount = Mathf.Min(_resource.Amount, _building.StoredResources.AvailableCapacity);

        OnAmountChanged(amount);
    }

    private void Update()
    {
        if (_amountLess)
        {
            var amount = float.Parse(AmountInput.text);
            _amountButtonTimer -= 0.05f;

            if (_amountButtonTimer <= _timerStart && _amountButtonTimer > _timerDec)
            {
                amount -= 1;
                amount = Mathf.Max(1, amount);
            }
            else if (_amountButtonTimer <= _timerDec && _amountButtonTimer > 0)
            {
                // With BaseMarketAmount 100, 537 is cut to 530 and then lowered to 520; in the
                // last phase it is cut to 500 and then lowered to 490.
                amount = amount - amount % (_resource.Resource.BaseMarketAmount / 10);
                amount = Mathf.Max(1, amount - _resource.Resource.BaseMarketAmount / 10);
            }
            else if (_amountButtonTimer <= 0)
            {
                amount = (amount - amount % (_resource.Resource.BaseMarketAmount));
                amount = Mathf.Max(1, amount - _resource.Resource.BaseMarketAmount / 10);
            }

            OnAmountChanged(amount);
        }
        else if (!_amountMore && _amountButtonTimer < 4.9f)
        {
            // Both buttons share one timer, so it resets only when neither button is held.
            _amountButtonTimer = 5f;
        }

        if (_amountMore)
        {
            var amount = float.Parse(AmountInput.text);
            _amountButtonTimer -= 0.05f;

            if (_amountButtonTimer <= _timerStart && _amountButtonTimer > _timerDec)
            {
                amount ++;
            }
            else if (_amountButtonTimer <= _timerDec && _amountButtonTimer > 0)
            {                
                // With BaseMarketAmount 100, 537 becomes 540 here and 600 in the last phase.
                amount = (amount - amount % (_resource.Resource.BaseMarketAmount / 10) + _resource.Resource.BaseMarketAmount / 10);
            }
            else if (_amountButtonTimer <= 0)
            {
                amount = (amount - amount % (_resource.Resource.BaseMarketAmount)+ _resource.Resource.BaseMarketAmount);
            }

            OnAmountChanged(amount);
        }
        else if(!_amountLess && _amountButtonTimer < 4.9f)
        {
            _amountButtonTimer = 5f;
        }
    }

    void OnDestroy()
    {
        if (_prefab != null)
        {
            Close();
        }
    }
}
