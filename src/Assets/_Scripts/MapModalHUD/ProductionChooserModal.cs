/*
 * Lists productions for the player to pick one and hands the pick back through a callback. Choose
 * loads and caches the prefab, creates the modal under Modals and calls Show. Show rebuilds the
 * list and pins the calling modal, so base Show's sweep leaves it open. Clicking an item runs the
 * callback, unpins that caller and closes this chooser.
 */
using UnityEngine;
using UnityEngine.UI;

public class ProductionChooserModal : BuildingModal {
	private static ProductionChooserModal _prefab;	

	public System.Action<Production2> _onProductionClick;

	[Header("HUD Objects")]
	public GameObject ProductionListContainer;
	public Text NoProductionsMessage;
	private Modal _modal;

	public void Show(System.Action<Production2> onProductionClick, Production2[] list, Modal modal)
	{
		_onProductionClick = onProductionClick;
		RefreshControls(list);
		_modal = modal;
		_modal.IsPinned = true;
		base.Show();
	}

	void RefreshControls(Production2[] list) {
		// Old items are destroyed before new ones are added. A null or empty list shows only
		// NoProductionsMessage.
		foreach (Transform item in ProductionListContainer.transform) {
			Destroy (item.gameObject);
		}

		if (list != null && list.Length > 0) {
			NoProductionsMessage.gameObject.SetActive (false);

			foreach (Production2 production in list) {
				ProductionListItem.Instantiate(ProductionListContainer.transform, production, OnProductionListItemClick, null);
			}
		} else {
			NoProductionsMessage.gameObject.SetActive (true);
		}
	}

	private void OnProductionListItemClick(Production2 production)
	{
		if (_onProductionClick != null) {
			_onProductionClick(production);
		}

		// Unpinned only after the callback runs, so the caller stays protected while the choice is
		// handled.
		_modal.IsPinned = false;
		Close ();
	}

	public static ProductionChooserModal Choose(System.Action<Production2> selected, Production2[] list, Modal modal) {
		if (_prefab == null) {			
			_prefab = Resources.Load<ProductionChooserModal>("HUD/ProductionChooserModal");
		}

		var modal2 = Instantiate<ProductionChooserModal>(_prefab);
		modal2.transform.SetParent(GameManager.UIModelView.Modals.transform, false);
		modal2.Show(selected, list, modal);

		return modal2;
	}
}
