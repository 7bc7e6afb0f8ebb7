/*
 * Shows a stored resource as a row: its name, amount with measure, icon, expiry text or a
 * translated replacement term, and an optional border colour. Instantiate takes rows from
 * PoolManager's queue or clones a prefab, and Return puts them back. The two rectangle factories
 * always clone a new row and return null for amounts that floor to zero. Update recolours the
 * expiry text each frame while the resource is almost expired, and Click passes Resource to the
 * stored callback.
 */
using System.Linq;

using I2.Loc;

using UnityEngine;
using UnityEngine.UI;

public class ResourceListItem : MonoBehaviour
{
	public Color SelectionColor;

	[Header("HUD Objects")]
	public Text Name;
	public Text ExpireDate;
	public Text Amount;
	public Image Icon;
	public Image ColorBorder;

	private System.Action<StoredResource> _onClick;
	private string TextResourceInsteadOfDate;

	private static ResourceListItem _prefabRectangle;
	private static ResourceListItem _prefabRectangleWithBorder;

	public StoredResource Resource
	{
		get;
		private set;
	}

	/// <summary>
	/// A null resource stores the callback but leaves the visuals as they were; Amount may be
	/// absent on some prefab variants, so it is checked each time.
	/// </summary>
	public void SetData(StoredResource resource, System.Action<StoredResource> onClick, bool showAmount = true, string textResourceInsteadOfDate = null)
	{
		Resource = resource;
		this.TextResourceInsteadOfDate = textResourceInsteadOfDate;

		_onClick = onClick;

		if (Resource != null)
		{
			ExpireDateSet();

			Name.text = Resource.Resource.LocalizedName;

			if (Amount != null)
			{
				Amount.text = Resource.Resource.AmountWithMeasure(resource.Amount);
			}

			Icon.sprite = Resource.Resource.Sprite;

			if (Amount != null)
			{
				Amount.gameObject.SetActive(showAmount);
			}
		}
	}

	/// <summary>
	/// A replacement term takes priority over the expiry date, and the text is cleared whenever the
	/// stored amount is zero or less. Resource must be non-null here.
	/// </summary>
	public void ExpireDateSet()
	{
		if (ExpireDate != null)
		{
			ExpireDate.text = string.Empty;

			if (this.TextResourceInsteadOfDate != null)
			{
				ExpireDate.text = LocalizationManager.GetTermTranslation(this.TextResourceInsteadOfDate);
			}
			else if (ExpireDate != null)
			{
				ExpireDate.text = Resource.LocalizedExpireDate;
			}
		}

		if (Resource.Amount <= 0 && ExpireDate != null)
		{
			ExpireDate.text = string.Empty;
		}
	}

	private static Color ColorExpier = new Color(1f, 0.59f, 0.59f);
	private static Color NormalColor = Color.white;

	/// <summary>
	/// Reads Resource every frame whenever ExpireDate exists, so such a row must have a resource
	/// set before it is active.
	/// </summary>
	void Update()
	{
		if (ExpireDate != null)
		{
			if (Resource.IsAlmostExpired)
			{
				ExpireDate.color = ColorExpier;
			}
			else
			{
				ExpireDate.color = NormalColor;
			}
		}
	}

	public void SetData(StoredResource resource, System.Action<StoredResource> onClick, Color color)
	{
		SetData(resource, onClick, true);

		if (ColorBorder != null)
		{
			ColorBorder.color = color;
		}
	}

	public void SetColor(Color color)
	{
		if (ColorBorder != null)
		{
			ColorBorder.color = color;
		}
	}

	public void Click()
	{
		if (_onClick != null)
		{
			_onClick(Resource);
		}
	}

	public static ResourceListItem Prefab
	{
		get;
		private set;
	}

	/// <summary>
	/// A pooled row is reactivated, otherwise the prefab, loaded once, is cloned. Anchors are
	/// stretched to the parent with zero size and position so a reused row does not keep the layout
	/// of its last parent.
	/// </summary>
	public static ResourceListItem Instantiate(Transform parent, StoredResource resource, System.Action<StoredResource> onClick, bool showAmount = true, string textResourceInsteadOfDate = null, ResourceListItem res = null)
	{
		if (Prefab == null)
		{
			Prefab = Resources.Load<ResourceListItem>("HUD/ResourceListItem");
		}

		if (PoolManager.Instance.ResourceListItemPool.Any())
		{
			res = PoolManager.Instance.ResourceListItemPool.Dequeue();
			res.gameObject.SetActive(true);
		}
		else
		{
			res = Instantiate(Prefab);
		}

		res.transform.SetParent(parent, false);
		res.SetData(resource, onClick, showAmount, textResourceInsteadOfDate);
		var t = res.transform.GetComponent<RectTransform>();
		t.anchorMin = new Vector2(0, 0);
		t.anchorMax = new Vector2(1, 1);
		t.sizeDelta = new Vector2(0, 0);
		t.localPosition = Vector3.zero;

		return res;
	}

	/// <summary>
	/// Parks the row under PoolManager, deactivates it and queues it for reuse; with no PoolManager
	/// instance the row is left where it is.
	/// </summary>
	public void Return()
	{
		if (PoolManager.Instance == null)
		{
			return;
		}

		transform.SetParent(PoolManager.Instance.transform, false);
		gameObject.SetActive(false);

		PoolManager.Instance.ResourceListItemPool.Enqueue(this);
	}

	/// <summary>
	/// Changes only the displayed amount; Resource.Amount is not updated, and the expiry check that
	/// follows still uses Resource.Amount.
	/// </summary>
	public void UpdateAmount(float _amount)
	{
		if (this.Amount != null && this.Resource != null && this.Resource.Resource != null)
		{
			this.Amount.text = this.Resource.Resource.AmountWithMeasure(_amount);
			ExpireDateSet();
		}
	}

	/// <summary>
	/// Example: an amount of 0.9 floors to 0 and yields null, so callers must handle a missing row;
	/// -0.5 floors to -1 and still gets a row.
	/// </summary>
	public static ResourceListItem InstantiateRectangle(Transform parent, StoredResource resource, System.Action<StoredResource> onClick)
	{
		if (Mathf.FloorToInt(resource.Amount) == 0)
		{
			return null;
		}

		if (_prefabRectangle == null)
		{
			_prefabRectangle = Resources.Load<ResourceListItem>("HUD/ResourceListItemRectangle");
		}

		ResourceListItem list = Instantiate(_prefabRectangle, parent, false);
		list.SetData(resource, onClick);

		return list;
	}

	public static ResourceListItem InstantiateRectangleWithBorder(Transform parent, StoredResource resource, System.Action<StoredResource> onClick, Color color)
	{
		if (Mathf.FloorToInt(resource.Amount) == 0)
		{
			return null;
		}

		if (_prefabRectangleWithBorder == null)
		{
			_prefabRectangleWithBorder = Resources.Load<ResourceListItem>("HUD/ResourceListItemRectangleWithBorder");
		}

		ResourceListItem list = Instantiate(_prefabRectangleWithBorder);
		list.transform.SetParent(parent, false);
		list.SetData(resource, onClick, color);

		return list;
	}
}
