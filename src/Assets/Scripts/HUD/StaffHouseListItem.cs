/*
 * Shows a staff building offered for a staff member, and Click passes both to the callback.
 * Hovering moves the camera to the building and outlines its meshes, and pointer exit or
 * destruction removes the outlines.
 */
using cakeslice;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class StaffHouseListItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	public Color SelectionColor;

	[Header("HUD Objects")]
	public Text Name;
	public Image Icon;

	private System.Action<StaffHeader, StaffBuilding> _onClick;
	public StaffHeader _staff;

	public StaffBuilding StaffHouse
	{
		get;
		private set;
	}

	public void SetData(StaffBuilding staffBuilding, System.Action<StaffHeader, StaffBuilding> onClick, StaffHeader staff)
	{
		StaffHouse = staffBuilding;
		Icon.sprite = staffBuilding.GetIconSmall;

		this._onClick = onClick;
		this._staff = staff;

		Name.text = StaffHouse.DisplayName;
	}

	public void Click()
	{
		if (_onClick != null)
		{
			_onClick(_staff, StaffHouse);
		}
	}

	/// <summary>
	/// Each enter adds another Outline to every child mesh renderer; exit removes all of them at
	/// once.
	/// </summary>
	public void OnPointerEnter(PointerEventData eventData)
	{
		GameManager.CameraController.MoveCamera(StaffHouse.transform, false);
		foreach (var mr in StaffHouse.GetComponentsInChildren<MeshRenderer>())
		{
			mr.gameObject.AddComponent<Outline>().color = 2; // outline selection hover
		}
	}

	/// <summary>
	/// Removes every Outline under the building, including any not added by this row.
	/// </summary>
	public void OnDestroy()
	{
		if (StaffHouse != null)
		{
			foreach (var outline in StaffHouse.GetComponentsInChildren<Outline>())
			{
				Destroy(outline);
			}
		}
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		OnDestroy();
	}
}
