/*
 * A row for one garage parking slot that shows its size and either the parked machine or an
 * empty-slot label. An occupied slot also shows the machine's durability and a broken marker.
 * Click opens the machine's modal when the slot is occupied. Otherwise it opens the market,
 * filtered to the tags of machines that fit the garage.
 */
using System.Collections.Generic;
using System.Linq;

using Assets.Scripts.Loans;

using UnityEngine;
using UnityEngine.UI;

using cakeslice;
using I2.Loc;

public class ParkingListItem : MonoBehaviour
{
  #region HUD Objects

  [Header("HUD Objects")]
  public Text Size;
  public Text Vehicle;
  public Image Icon;
  public Image BrokenIcon;

  public Image MachineDurability;
  public GameObject MachineDurabilityPanel;

  public Color SelectionColor;

  #endregion

  #region Fields

  #endregion

  #region Properties

  public Parking Parking { get; private set; }

  #endregion

  #region Setup methods


  public void SetData(Parking parking)
  {
    Parking = parking;

    Size.text = Parking.DisplaySize;
    if (Parking.IsTaken)
    {
      Icon.sprite = Parking.Machine.Image;
      Vehicle.text = Parking.Machine.DisplayName;

      MachineDurabilityPanel.SetActive(true);
      MachineDurability.fillAmount = parking.Machine.CurrentDurability;
    }
    else
    {
      Vehicle.text = LocalizationManager.GetTermTranslation("SLOT.EmptyParking");
      MachineDurabilityPanel.SetActive(false);
    }

    // The broken marker appears only for an occupied slot whose machine is broken.
    BrokenIcon.gameObject.SetActive(parking.IsTaken ? Parking.Machine.IsBroken : false);
  }

  public void Click()
  {
    // Click tests Machine directly rather than IsTaken.
    if (Parking.Machine != null)
    {
      MachineModal.Instantiate(Parking.Machine);
    }
    else
    {
      // Takes the tag of every known machine no larger than the garage's size limit. Duplicates
      // are kept, so two fitting machines with the same tag add that tag twice.
      var machines = GameManager.Machines.Where(item =>
              item.Size <= Parking.Garage.MaxGarageSize
              );

      var tags = new List<string>();
      foreach (var m in machines)
      {
        tags.Add(m.MachineTag);
      }

      ActionsMenu.Instance.ShowMachinesMarketModal(tags.ToArray(), Parking.Garage.MaxGarageSize);
    }
  }

  #endregion

}
