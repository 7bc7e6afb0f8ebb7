// Written for the port (the original class was missing): one stock line in the warehouse, production, apiary and
// owners-building lists: icon, name, amount and expiry date; a click hands the stock to the list's action.
using System;
using UnityEngine;
using UnityEngine.UI;

public class WarehouseListItem : MonoBehaviour
{
    public Text Name;
    public Text Amount;
    public Text ExpireDate;
    public Image Icon;

    public StoredResource Resource { get; private set; }

    private Action<StoredResource> _onClick;
    private StoredResources _storage;
    private float _amount;

    // tooltip: a term shown on hover; storage: the stock the line belongs to, followed live while shown.
    public static WarehouseListItem Instantiate(Transform parent, StoredResource resource, Action<StoredResource> onClick, string tooltip, bool showExpireDate, StoredResources storage = null)
    {
        WarehouseListItem item = Instantiate(Resources.Load<WarehouseListItem>("HUD/WarehouseListItem"));
        item.transform.SetParent(parent, false);
        item.SetData(resource, onClick, tooltip, showExpireDate, storage);
        return item;
    }

    public void SetData(StoredResource resource, Action<StoredResource> onClick, string tooltip, bool showExpireDate, StoredResources storage)
    {
        Resource = resource;
        _onClick = onClick;
        _storage = storage;
        Name.text = resource.Resource.LocalizedName;
        Icon.sprite = resource.Resource.Sprite;
        if (ExpireDate != null)
        {
            ExpireDate.gameObject.SetActive(showExpireDate && resource.ExpireDate > 0f);
            ExpireDate.text = TimeManager.DateToString(resource.ExpireDate);
        }
        if (!string.IsNullOrEmpty(tooltip))
        {
            gameObject.AddComponent<TooltipInvoker>().Text = tooltip;
        }
        _amount = 0f;
        UpdateData(resource.Amount);
    }

    // Adds the amount of another stock of the same resource to the line.
    public void UpdateData(float amount)
    {
        _amount += amount;
        Amount.text = Resource.Resource.AmountWithMeasure(_amount);
    }

    private void Update()
    {
        if (_storage == null)
        {
            return;
        }
        if (!_storage.StoredResourcesList.Contains(Resource))
        {
            Destroy(gameObject);
            return;
        }
        if (Mathf.Abs(Resource.Amount - _amount) > 0.0001f)
        {
            _amount = 0f;
            UpdateData(Resource.Amount);
        }
    }

    public void Click()
    {
        if (_onClick != null)
        {
            _onClick(Resource);
        }
    }
}
