/*
 * Tracks stored resources across all warehouses and keeps one daily amount history per resource.
 * OnDayChange takes a snapshot of the summed warehouse amounts and appends it to the matching
 * histories, creating a history when a resource is new. It then passes all histories to
 * ContractsManager.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Contracts;
using UnityEngine;

public class ResourcesManager : UnitySingleton<ResourcesManager>
{
	public class ResourceAmountsHistory
	{
		public Resource Resource;
		public List<float> _dailyAmounts;

		public ResourceAmountsHistory(Resource resource, float amount)
		{
			Resource = resource;
			_dailyAmounts = new List<float>();
			_dailyAmounts.Add(amount);
		}

		public void AddAmount(float amount)
		{
			_dailyAmounts.Add(amount);
		}

		/// <summary>
		/// Counts the unbroken run of newest entries at or above minAmount. Example: amounts [5,
		/// 12, 15, 11] with minAmount 10 give 3, since the walk from the end stops at 5.
		/// </summary>
		public int GetResourceAmountDaysCount(float minAmount)
		{
			if (_dailyAmounts.Count == 0) return 0;

			int days = 0;
			for (int i = _dailyAmounts.Count - 1; i >= 0; i--)
			{
				if (_dailyAmounts[i] < minAmount)
				{
					break;
				}
				else
				{
					days++;
				}
			}
			return days;
		}
	}

	private List<ResourceAmountsHistory> _resourcesAmountsHistories;

	private void Start()
	{
		// Histories are created here, so OnDayChange relies on Start having run.
		_resourcesAmountsHistories = new List<ResourceAmountsHistory>();
	}

	public float GetResourceAmount(Resource resource)
	{
		float amount = 0f;
		List<WarehouseBuilding> warehouses = LogisticManager.Instance.GetAllBuildings<WarehouseBuilding>();
		foreach (WarehouseBuilding warehouse in warehouses)
		{
			amount += warehouse.StoredResources.Amount(resource);
		}
		return amount;
	}

	public Dictionary<Resource, float> GetResourcesAmounts()
	{
		Dictionary<Resource, float> resourcesAmounts = new Dictionary<Resource, float>();
		List<WarehouseBuilding> warehouses = LogisticManager.Instance.GetAllBuildings<WarehouseBuilding>();
		if (warehouses == null || warehouses.Count == 0)
		{
			return resourcesAmounts;
		}
		for (int i = 0; i < warehouses.Count; i++)
		{
			Dictionary<Resource, float> warehouseResourcesAmounts = warehouses[i].StoredResources.AsResourceDictionary;
			// Sums each resource over all warehouses; a resource absent from every warehouse gets
			// no key.
			foreach (KeyValuePair<Resource, float> warehouseResourceAmount in warehouseResourcesAmounts)
			{
				if (resourcesAmounts.ContainsKey(warehouseResourceAmount.Key))
				{
					resourcesAmounts[warehouseResourceAmount.Key] += warehouseResourceAmount.Value;
				}
				else
				{
					resourcesAmounts.Add(warehouseResourceAmount.Key, warehouseResourceAmount.Value);
				}
			}
		}
		return resourcesAmounts;
	}

	public void OnDayChange(int oldDays, int newDays)
	{
		// Equal day values mean no new day, so nothing is recorded.
		if (oldDays == newDays)
		{
			return;
		}
		var resourcesAmounts = GetResourcesAmounts();
		foreach (KeyValuePair<Resource, float> resourceAmount in resourcesAmounts)
		{
			ResourceAmountsHistory resourceAmountsHystory = _resourcesAmountsHistories.FirstOrDefault((ResourceAmountsHistory item) =>
			{
				return item.Resource == resourceAmount.Key;
			});
			if (resourceAmountsHystory != null)
			{
				resourceAmountsHystory.AddAmount(resourceAmount.Value);
			}
			else
			{
				_resourcesAmountsHistories.Add(new ResourceAmountsHistory(resourceAmount.Key, resourceAmount.Value));
			}
		}
        if (ContractsManager.Instance != null)
            ContractsManager.Instance.OnDailyCheckResourcesAmont(_resourcesAmountsHistories);
	}
}
