/*
 * A grid tile for a market machine offer. It shows the machine's name with its price to two
 * decimals, such as "Name (1500.00)", along with its image. Click passes the stored offer to the
 * callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;


public class MachinesGridItem : MonoBehaviour
{

  private MarketMachine _marketMachine;
  private Action<MarketMachine> _onClick;

  #region HUD Objects

  [Header("HUD Objects")]
  public Image Image;
  public Text NameText;

  #endregion

  #region Setup methods
  public void SetData(MarketMachine marketMachine, Action<MarketMachine> onClick)
  {

    _marketMachine = marketMachine;
    _onClick = onClick;

    // A null offer leaves the text and image from the prefab, but the callback is still replaced.
    if (_marketMachine == null)
      return;

    NameText.text = string.Format("{0} ({1})", _marketMachine.Machine.DisplayName, _marketMachine.GetPrice.ToString("0.00"));

    if (_marketMachine.Machine.Image != null)
      Image.sprite = _marketMachine.Machine.Image;
  }

  public void Click()
  {
    if (_onClick != null)
      _onClick(_marketMachine);
  }
  #endregion
}
