/*
 * Modal asking whether to buy a land plot. While it is open, it raises the BuyNewLandModal flag on
 * the terrain's user field and clears it again in Close.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class BuyNewLandModal : Modal
{
    public Text TextMessage;
    public Button ButtonBuy;
    private UserFieldItem item;
    private static BuyNewLandModal _prefab;
    
    public void Show(UserFieldItem uf)
    {
        item = uf;
        TerrainGrid.Instance.UserField.BuyNewLandModal = true;
        // The custom format of twenty '#' characters prints the price as a whole number without
        // group separators.
        TextMessage.text = string.Format( I2.Loc.LocalizationManager.GetTermTranslation("BuyLandQuestion"), uf.Price.ToString(new string('#',20)) );
        
        Show(null,true,true);
    }

    /// <summary>
    /// Loads the prefab once and caches it in a static field, then creates and shows a new copy on
    /// each call.
    /// </summary>
    public static BuyNewLandModal Create(UserFieldItem uf)
    {
        if (_prefab == null)
        {
            _prefab = Resources.Load<BuyNewLandModal>("HUD/BuyNewLandModal");
        }

        BuyNewLandModal instance = Instantiate(_prefab) as BuyNewLandModal;
        instance.Show(uf);
        return instance;
    }

    /// <summary>
    /// Checked every frame. Buy stays enabled only while the price is within cash, and in the demo
    /// version it is disabled once three or more plots are owned.
    /// </summary>
    void Update()
    {
        ButtonBuy.interactable = this.item.Price <= GameManager.Wallet.Cash;
        
        if (MenuWindow.DemoVersion)
        {
            if (TerrainGrid.Instance.UserField.UserFields.Count(item => item.Owned) > 2)
            {
                ButtonBuy.interactable = false;
            }
        }
    }

    public void ButtonOkClick()
    {
        item.Own(true);
        Close();
    }

    public void ButtonCancelClick()
    {
        Close();
    }

    /// <summary>
    /// Hides the base Close, so the flag is cleared only when the call is made through this type.
    /// </summary>
    public new void Close()
    {
        TerrainGrid.Instance.UserField.BuyNewLandModal = false;
        base.Close();
    }
}
