/*
 * A list row for a garage building that highlights that garage in the scene while the pointer is
 * over the row. SetData fills in the name and the small icon. Pointer enter moves the camera to
 * the garage and outlines its meshes. Pointer exit, or destroying the row, strips every Outline
 * component found under the garage.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using cakeslice;

public class GarageListItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
  #region Fields

  private Action<GarageBuilding> _onClick;

  public Color SelectionColor;

  #endregion

  #region Properties

  public GarageBuilding Garage { get; private set; }

  #endregion

  #region HUD Objects

  [Header("HUD Objects")]
  public Text Name;
  public Image Icon;

  #endregion

  #region Setup methods

  public void SetData(GarageBuilding garage, Action<GarageBuilding> onClick)
  {
    Garage = garage;
    Icon.sprite = garage.GetIconSmall;
    _onClick = onClick;
    Name.text = Garage.DisplayName;
  }

  public void Click()
  {
    if (_onClick != null)
      _onClick(Garage);
  }

  public void OnPointerEnter(PointerEventData eventData)
  {
    GameManager.CameraController.MoveCamera(Garage.transform, false);

    foreach (MeshRenderer mesh in Garage.GetComponentsInChildren<MeshRenderer>())
    {
      // A new Outline is added on every enter. Exit removes all Outlines under the garage,
      // including any that other code added.
      Outline outline = mesh.gameObject.AddComponent<Outline>();
      outline.color = 2;
    }
  }

  public void OnDestroy()
  {
    if (Garage != null)
    {
      foreach (Outline outline in Garage.GetComponentsInChildren<Outline>())
      {
        Destroy(outline);
      }
    }
  }

  public void OnPointerExit(PointerEventData eventData)
  {
    OnDestroy();
  }
  #endregion

}
