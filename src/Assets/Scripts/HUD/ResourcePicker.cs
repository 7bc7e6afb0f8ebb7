/*
 * Lets the user pick a stored resource of a given type. ChooseResource pins the owning modal and
 * opens ResourceChooserModal. The choice unpins the modal, becomes Value, is shown as a pooled
 * ResourceListItem in Container and is passed to the callback. Update keeps the displayed amount
 * in line with LogisticManager, and OnDestroy closes an open chooser and returns the row to the
 * pool.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ResourcePicker : MonoBehaviour
{
	public Transform Container;

	public Transform EmptyContainer;

	private System.Type _typeOfResource;
	private Modal _modal;
	private System.Action<StoredResource> _onChoosen;
	private bool _isGlasshouse;

	public StoredResource Value
	{
		get;
		private set;
	}

	/// <summary>
	/// Must run before ChooseResource, which uses the stored modal.
	/// </summary>
	public void SetData(Modal modal, System.Type typeOfResource, System.Action<StoredResource> onChoosen, bool isGlasshouse)
	{
		_modal = modal;
		_typeOfResource = typeOfResource;
		_onChoosen = onChoosen;
		this._isGlasshouse = isGlasshouse;
	}

	public void ChooseResource()
	{
		_modal.IsPinned = true;
		resourceChooserModal = ResourceChooserModal.Choose(ResourceChoosen, _typeOfResource, _isGlasshouse, null);
	}

	private ResourceChooserModal resourceChooserModal;
	private void ChooseResourceInner(StoredResource r)
	{
		_modal.IsPinned = true;
		resourceChooserModal = ResourceChooserModal.Choose(ResourceChoosen, _typeOfResource, _isGlasshouse, null);
	}

	/// <summary>
	/// A null choice clears Value, shows EmptyContainer and still reaches the callback.
	/// </summary>
	void ResourceChoosen(StoredResource resource)
	{
		_modal.IsPinned = false;

		Value = resource;
		EmptyContainer.gameObject.SetActive(resource == null);
		Refresh();

		if (_onChoosen != null)
		{
			_onChoosen(resource);
		}
	}

	/// <summary>
	/// Existing children are destroyed rather than returned to the pool; the new row reopens the
	/// chooser when clicked.
	/// </summary>
	private void Refresh()
	{
		foreach (Transform children in Container)
		{
			Destroy(children.gameObject);
		}

		listItem = null;

		if (Value != null)
		{
			listItem = ResourceListItem.Instantiate(Container, Value, ChooseResourceInner);
		}
	}

	ResourceListItem listItem;
	/// <summary>
	/// When the logistic amount differs from Value.Amount, the new amount is written into Value and
	/// the row is refilled.
	/// </summary>
	void Update()
	{
		if (Value != null && listItem != null)
		{
			var amount = LogisticManager.Instance.GetResourceAmount(Value.Resource);
			if (amount != Value.Amount)
			{
				Value.Amount = amount;
				listItem.SetData(Value, ChooseResourceInner);
			}
		}

	}

	void OnDestroy()
	{
		if (resourceChooserModal != null && resourceChooserModal.gameObject != null)
		{
			resourceChooserModal.Close();
		}

		var res = Container.GetComponentInChildren<ResourceListItem>();
		if (res != null)
		{
			res.Return();
		}
	}

	/// <summary>
	/// Loads the prefab from Resources on every call instead of caching it, then activates the
	/// picker after SetData.
	/// </summary>
	public static ResourcePicker Instantiate(Transform parent, Modal modal, System.Type typeOfResource, System.Action<StoredResource> SeedsChanged, bool isGlasshouse)
	{

		var picker = Instantiate(Resources.Load<ResourcePicker>("HUD/ResourcePicker"));
		picker.transform.SetParent(parent, false);

		picker.SetData(modal, typeOfResource, SeedsChanged, isGlasshouse);
		picker.gameObject.SetActive(true);
		return picker;
	}
}
