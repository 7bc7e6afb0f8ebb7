/*
 * Represents one icon entry in the tooltips panel, with a green or red frame and a link to a game
 * object. Left click moves the camera to that object and opens its modal, and right click asks
 * TooltipsPanel to drop every entry with this id. Showing and hiding the info text go through the
 * panel after a frame delay, keyed by this item's local x position.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class TooltipItems : MonoBehaviour, IPointerClickHandler, IPointerExitHandler
{
	public bool isGood;
	public Image frame;
	public Image icon;
	public GameObject myGameObject;
	public int myId;
	public string sInfo;
	public float Time = 0.5f;
	Color32 myColor = new Color32();

	public void Awake()
	{

	}
	public void SetData(Sprite icon, bool isGood, GameObject myGameObject, int myId,string sInfo)
	{
		this.isGood = isGood;
		this.myId = myId;
		this.myGameObject = myGameObject;

		// Good entries get a green frame and others a red one, both with alpha 205.
		if (isGood)
		{
			myColor = new Color32(0, 255, 0, 205);
		}
		else
		{
			myColor = new Color32(255, 0, 0, 205);
		}
		frame.color = myColor;
		this.icon.sprite = icon;
		this.sInfo = sInfo;
	}

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            OnClickButtonLeft();
        }
		else if (eventData.button == PointerEventData.InputButton.Right)
		{
			OnClickButtonRight();
		}
	}

	public void OnPointerExit(PointerEventData eventData)
    {
		StartCoroutine(HideTooltipCourtine());
	}

	public void OnClickButtonRight()
	{
		TooltipsPanel.Instance.RemoveTooltip(myId); 
	}
	public void OnClickButtonLeft()
	{
		if (myGameObject == null)
        {
			return;
		}

		// Components are checked in the order Building, Field, Staff, Machine, and only the first
		// match opens its modal; external staff or machines open nothing.
		GameManager.CameraController.MoveCamera(myGameObject.transform, false);

		var building = myGameObject.GetComponent<Building>();
		if (building != null)
		{
			building.ShowModal();
			return;
		}

		var field = myGameObject.GetComponent<Assets.Scripts.Field>();
		if (field != null)
		{
			field.ShowModal();
			return;
		}

		var staff = myGameObject.GetComponent<Staff>();
		if (staff != null && !staff.ExternalStaff)
		{
			staff.ShowModal();
			return;
		}

		var machine = myGameObject.GetComponent<Machine>();
		if (machine != null && !machine.ExternalMachine)
		{
			machine.ShowModal();
			return;
		}
	}

	public void ShowTooltip()
    {
		StartCoroutine(ShowTooltipCourtine());
	}

	public void HideTooltip()
    {
		StartCoroutine(HideTooltipCourtine());
	}

	IEnumerator ShowTooltipCourtine()
    {
		yield return new WaitForEndOfFrame();
		TooltipsPanel.Instance.TooltipInfoShow(true, MyPosX(), frame.color, sInfo);
	}
	/// <summary>
	/// Waits ten frames before hiding, and the panel ignores the hide if another item's info was
	/// shown in the meantime.
	/// </summary>
	IEnumerator HideTooltipCourtine()
    {
		for (int i = 0; i < 10; i++)
        {
			yield return new WaitForEndOfFrame();
		}
		TooltipsPanel.Instance.TooltipInfoShow(false, MyPosX(), frame.color, null);
	}

	/// <summary>
	/// The returned value is the item's key in TooltipsPanel.TooltipInfoShow and also sets the info
	/// pointer's x.
	/// </summary>
	public int MyPosX()
	{
		return ((int)GetComponent<RectTransform>().localPosition.x);
	}
}
