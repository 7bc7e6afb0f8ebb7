/*
 * A list row for a machine, used in one of two modes. For an owned Machine it shows a durability
 * bar that a coroutine refreshes every real-time second. For a market offer it shows the price and
 * a condition label instead. Each SetData stores its own callback, and Click invokes whichever
 * callbacks are set. Both static Instantiate overloads share one prefab, cached on first use, and
 * GetMachine and GetMarketMachine expose the stored objects to other code such as MachinePicker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class MachineListItem : MonoBehaviour
{
  #region Fields
  Machine _machine;
  MarketMachine _machineMarket;
  private Action<Machine> _onClick;
  private Action<MarketMachine> _onClickMarket;

  #endregion

  #region HUD Objects

  [Header("HUD Objects")]
  public Image Image;
  public Text NameText;

  [Header("Extended info")]
  public Text PriceText;
  public Text StateText;
  public Image MachineDurability;

  #endregion

  #region Setup methods

  /// <summary>
  /// Owned mode hides the price and state labels and shows the durability panel, which sits two
  /// levels above the bar.
  /// </summary>
  public void SetData(Machine machine, Action<Machine> onClick)
  {
    _machine = machine;
    _onClick = onClick;

    if (_machine == null)
      return;

    StateText.gameObject.SetActive(false);
    PriceText.transform.parent.gameObject.SetActive(false);

    NameText.text = string.Format("{0}", _machine.DisplayName);
    if (_machine.Image != null)
      Image.sprite = _machine.Image;

    // A coroutine can only start on an active object, so a row that is inactive here gets no
    // durability updates.
    if (gameObject != null && gameObject.activeSelf && gameObject.activeInHierarchy)
      StartCoroutine(CurrentActionRefresh());

    MachineDurability.transform.parent.transform.parent.gameObject.SetActive(true);
  }

  public void SetData(MarketMachine machine, Action<MarketMachine> onClick)
  {

    _machineMarket = machine;
    _machine = _machineMarket.Machine;

    _onClickMarket = onClick;

    if (_machineMarket == null)
      return;

    PriceText.transform.parent.gameObject.SetActive(true);
    // The "#,#" format groups thousands, and a price of zero produces an empty string.
    PriceText.text = machine.GetPrice.ToString("#,#", GameManager.NumberFormatter);
    NameText.text = string.Format("{0}", _machine.DisplayName);

    if (_machine != null)
      Image.sprite = _machine.Image;

    StateText.gameObject.SetActive(true);
    // Exactly 1 counts as new, above 0.7 as good and above 0.4 as bad; anything lower gets the
    // worst label. Because the tests are strict, a durability of 0.7 falls into the bad band.
    if (machine.OverridenDurability == 1)
      StateText.text = LocalizationManager.GetTermTranslation("MachineNew");
    else if (machine.OverridenDurability > 0.7f)
      StateText.text = LocalizationManager.GetTermTranslation("MachineUsedGood");
    else if (machine.OverridenDurability > 0.4f)
      StateText.text = LocalizationManager.GetTermTranslation("MachineUsedBad");
    else
      StateText.text = LocalizationManager.GetTermTranslation("MachineCrap");

    MachineDurability.transform.parent.transform.parent.gameObject.SetActive(false);
  }

  public void Click()
  {
    if (_onClick != null)
      _onClick(_machine);

    // Both callbacks are checked, so a row set up in both modes over time fires both.
    if (_onClickMarket != null)
      _onClickMarket(_machineMarket);
  }
  #endregion

  /// <summary>
  /// Loops for as long as the row runs. The colour goes from WrongColor at 0 to GoodColor at 1, so
  /// a durability of 0.5 gives the midpoint.
  /// </summary>
  IEnumerator CurrentActionRefresh()
  {
    while (true)
    {
      MachineDurability.fillAmount = _machine.CurrentDurability;
      MachineDurability.color = Color.Lerp(GameManager.WrongColor, GameManager.GoodColor, MachineDurability.fillAmount);
      yield return new WaitForSecondsRealtime(1);
    }
  }

  #region Factory methods

  /// <summary>
  /// Shared by both factory overloads and loaded on the first call.
  /// </summary>
  private static MachineListItem _prefab;

  public static MachineListItem Instantiate(Transform parent, Machine machine, Action<Machine> onClick)
  {
    if (_prefab == null)
      _prefab = Resources.Load<MachineListItem>("HUD/MachineListItem");

    MachineListItem item = Instantiate(_prefab);
    item.transform.SetParent(parent, false);
    item.SetData(machine, onClick);
    return item;
  }

  public static MachineListItem Instantiate(Transform parent, MarketMachine machine, Action<MarketMachine> onClick)
  {
    if (_prefab == null)
      _prefab = Resources.Load<MachineListItem>("HUD/MachineListItem");

    MachineListItem item = Instantiate(_prefab);
    item.transform.SetParent(parent, false);
    item.SetData(machine, onClick);
    return item;
  }
  #endregion
  public Machine GetMachine()
  {
    return _machine;
  }

  public MarketMachine GetMarketMachine()
  {
    return _machineMarket;
  }
}
