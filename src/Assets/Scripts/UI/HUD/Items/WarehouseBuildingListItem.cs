/*
 * List row for a warehouse building. Clicking passes the warehouse to the callback, hovering moves
 * the camera to it and outlines its meshes, and leaving or destroying the row removes the
 * outlines.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using cakeslice;

public class WarehouseBuildingListItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Color SelectionColor;

    [Header("HUD Objects")]
    public Text Name;
    public Image Icon;

    public WarehouseBuilding Warehouse { get; private set; }
    private Action<WarehouseBuilding> _onClick;

    public void SetData(WarehouseBuilding warehouse, System.Action<WarehouseBuilding> onClick)
    {
        Warehouse = warehouse;
        Icon.sprite = warehouse.GetIconSmall;
        _onClick = onClick;
        Name.text = Warehouse.DisplayName;
    }

    public void Click()
    {
        if (_onClick != null)
        {
            _onClick(Warehouse);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {

        GameManager.CameraController.MoveCamera(Warehouse.transform, false);

        //Add outline on hover
        foreach (var r in Warehouse.GetComponentsInChildren<MeshRenderer>())
        {
            // Adds a new Outline to each child mesh object on every hover.
            r.gameObject.AddComponent<Outline>().color = 2;
        }
    }

    public void OnDestroy()
    {
        if (Warehouse != null)
        {
            // Removes every Outline under the warehouse, whoever added it.
            foreach (Outline item in Warehouse.GetComponentsInChildren<Outline>())
            {
                Destroy(item);
            }
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Reuses the cleanup that runs on destroy.
        OnDestroy();
    }
}
