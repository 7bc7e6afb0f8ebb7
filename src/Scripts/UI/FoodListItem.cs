/*
 * A list row for one feed resource that shows its name, icon and warehouse stock, and ticks a
 * toggle when enough of the resource is available. The static Instantiate loads the prefab,
 * parents the clone and calls SetData, which stores the resource and the click callback. Other
 * code then calls UpdateToogle and UpdateFoodAmountInWarehouse to refresh the row, and both look
 * the resource up in LogisticManager. Click hands the stored resource to the callback, and
 * FoodOnClick opens a market modal for it.
 */
using System;
using System.Linq;

using Assets.Scripts.Loans;

using UnityEngine;
using UnityEngine.UI;

using cakeslice;
using I2.Loc;

public class FoodListItem : MonoBehaviour
{

  #region HUD Objects
  [Header("HUD Objects")]
  public Text Name;
  public Text Amount;
  public Text PercentValue;
  public Image Icon;
  public Image IconDesaturation;
  public Slider FoodSlider;
  public Toggle FoodToogle;
  #endregion

  #region Properties
  public Resource Resource { get; private set; }
  #endregion

  #region Fields

  private Action<Resource> _onClick;

  #endregion

  #region Initialization


  /// <summary>
  /// With a null resource, the texts and icons keep their prefab content, but Resource and the
  /// callback are still replaced.
  /// </summary>
  public void SetData(Resource resource, Action<Resource> onClick)
  {
    Resource = resource;
    _onClick = onClick;

    if (Resource != null)
    {
      Name.text = Resource.LocalizedName;
      Icon.sprite = Resource.Sprite;
      IconDesaturation.sprite = Resource.Sprite;

      float amount = LogisticManager.Instance.GetResourceAmountInWarehouse(Resource);
      // Zero stock shows an empty amount instead of a zero.
      if (amount > 0)
        Amount.text = Resource.AmountWithMeasure(amount);
      else
        Amount.text = string.Empty;
    }
  }


  public void UpdateToogle(float feedAmount, float storedResAnimalsBuilding)
  {
    // A zero requirement always unticks the toggle, even though any stock would cover it.
    if (feedAmount == 0)
    {
      FoodToogle.isOn = false;
      return;
    }
    // The building's own stock is checked first, and the warehouse only when that falls short. The
    // two are never added: with a need of 10, building stock of 6 and warehouse stock of 8, the
    // toggle stays off.
    if (storedResAnimalsBuilding >= feedAmount)
    {
      FoodToogle.isOn = true;
    }
    else
    {
      // The warehouse entry is matched by display name rather than by reference, and the first
      // match wins.
      StoredResource storedResource = LogisticManager.Instance.GetAllResources()
        .Where(s => s.Resource.DisplayName == Resource.DisplayName).FirstOrDefault();
      if (storedResource != null && storedResource.Amount >= feedAmount)
        FoodToogle.isOn = true;
      else
        FoodToogle.isOn = false;
    }
  }

  public void UpdateFoodAmountInWarehouse()
  {
    if (Resource != null)
    {
      StoredResource storedResource = LogisticManager.Instance.GetAllResources()
        .Where(s => s.Resource.DisplayName == Resource.DisplayName).FirstOrDefault();
      if (storedResource != null)
        Amount.text = storedResource.Resource.AmountWithMeasure(storedResource.Amount);
      else
        Amount.text = string.Empty;
    }
  }

  public void Click()
  {
    if (_onClick != null)
      _onClick(Resource);
  }
  public void FoodOnClick()
  {
    // Opens the market with an amount of zero prefilled.
    MarketModal.Instantiate(new StoredResource(Resource, 0));
  }

  #endregion

  #region Factory methods

  public static FoodListItem Instantiate(Transform parent, Resource resource, Action<Resource> onClick)
  {
    FoodListItem item = Instantiate(Resources.Load<FoodListItem>("HUD/FoodListItem"));
    item.transform.SetParent(parent, false);
    item.SetData(resource, onClick);
    return item;
  }

  #endregion

}
