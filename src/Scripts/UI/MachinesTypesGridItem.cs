/*
 * A grid tile for a machine type that shows its localized name and image; Click hands the stored
 * type to the callback given in SetData. With a null type, only the fields change and the visuals
 * stay as in the prefab.
 */
using System;
using UnityEngine;
using UnityEngine.UI;


public class MachinesTypesGridItem : MonoBehaviour
{
  #region Fields

  MachineType _machineType;
  private Action<MachineType> _onClick;

  #endregion

  #region HUD Objects

  [Header("HUD Objects")]
  public Image Image;
  public Text NameText;

  #endregion

  #region Setup methods
  public void SetData(MachineType machineType, Action<MachineType> onClick)
  {
    _machineType = machineType;
    _onClick = onClick;

    if (_machineType == null)
      return;

    NameText.text = _machineType.LocalizedName;
    if (_machineType.Image != null)
      Image.sprite = _machineType.Image;
  }

  public void Click()
  {
    if (_onClick != null)
      _onClick(_machineType);
  }
  #endregion
}
