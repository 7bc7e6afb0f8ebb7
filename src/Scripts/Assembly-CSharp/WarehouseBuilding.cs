/*
 * Runs a warehouse building whose StoredResources holds goods up to a capacity scaled by the
 * storage training factor, accepting only resources whose storage type is listed in Type. A save
 * restored through LoadModel is parked in _loadedStoredResources; Awake adopts it and Start copies
 * its list entries, otherwise Awake builds a fresh store. Free space is computed on demand from
 * capacity minus stored goods, a simulated amount and goods still on incoming buying vehicles. A
 * coroutine started in Start periodically removes expired stock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[AddComponentMenu("Farm Manager/Warehouse")]
public class WarehouseBuilding : Building
{
    public float Capacity;
    public ResourceType[] Type;

    private StoredResources _loadedStoredResources;

    public float GetCapacity
    {
        // Capacity is only the base value, e.g. 100 with a factor of 1.5 gives 150.
        get { return Capacity * TrainingFactor.StorageCapacityFactor; }
    }

    void OnEnable()
    {
        BuildingType = global::BuildingType.Warehouse;
    }

    private void Awake()
    {
        base.Awake();
        if (_loadedStoredResources != null)
        {
            StoredResources = _loadedStoredResources;
        }
        else
        {
            // The capacity is passed as a float value, so the store keeps it fixed until
            // UpdateCapacity runs.
            StoredResources = new StoredResources(GetCapacity, true, this);
        }
    }

    private void Start()
    {
        base.Start();
        if (_loadedStoredResources != null)
        {
            foreach (var resource in _loadedStoredResources.StoredResourcesList)
            {
                StoredResources.StoredResourcesList.Add(resource);
            }
            foreach (var resource in _loadedStoredResources.ReservedStoredResourcesList)
            {
                StoredResources.ReservedStoredResourcesList.Add(resource);
            }
        }
        StartCoroutine(CleanWarehouse());
        StoredResources.IsWarehouse = true;
        StoredResources.Building = this;
    }

    public void UpdateCapacity()
    {
        // Call this after the training factor changes, or the store keeps limiting to the old
        // value.
        StoredResources.Capacity = GetCapacity;
    }

    public bool HasStorageCapability(float simulateAmount = 0)
    {
        // Strictly greater than zero, so a warehouse filled exactly to capacity reports false.
        return StorageCapability(simulateAmount) > 0;
    }

    public float StorageCapability(float simulateAmount = 0)
    {
        float inDelivery = GetResourceInDelivery();
        // Example: capacity 120, stored 80, simulated 10, in delivery 25 gives 5 free; the result
        // can go negative.
        return GetCapacity - (StoredResources.StoredCapacity + simulateAmount + inDelivery);
    }
    

    public float GetResourceInDelivery(Resource resource = null)
    {
        // Only delivery calls aimed at this warehouse with no field target count as incoming.
        var resDelOrders = LogisticManager.Instance.Calls
            .Where(item => item is DeliveringResourcesCall)
            .Cast<DeliveringResourcesCall>()
            .Where(item =>
            {
                return item.WarehouseBuilding == this && item._field == null;
            })
            .ToList();
        if (resource != null)
        {
            // The filter keeps calls whose buying resource matches; the later sum still adds every
            // item on those vehicles.
            resDelOrders = resDelOrders
                .Where(item =>
                    item.GetBuyingRes() != null && 
                    item.GetBuyingRes().Resource == resource)
                        .ToList();
        }
        float sum = 0;
        foreach (var delOrder in resDelOrders)
        {
            // Calls that are not buying, or whose vehicle or its store is missing, add nothing.
            if (delOrder.IsBuing && delOrder.Vehicle != null && delOrder.Vehicle.StoredResources != null)
            {
                foreach (var item in delOrder.Vehicle.StoredResources.StoredResourcesList)
                {
                    sum += item.Amount;
                }
            }
        }
        return sum;
    }



    private IEnumerator CleanWarehouse()
    {
        while (true)
        {
            // The wait shrinks as GameTimeDaysMultiplier grows, so expiry checks keep pace with
            // game time.
            yield return new WaitForSeconds(1f/TimeManager.GameTimeDaysMultiplier);
            StoredResources.RemoveExpired(null);
        }
    }

    public override void ShowModal()
    {
        if(ModalActive)
        {
            return;
        }

        var modal = Instantiate(Resources.Load<WarehouseBuildingModal>("HUD/WarehouseBuildingModal"));
        modal.Show(this);
    }


    public List<Resource> GetAllPosibleResources()
    {
        return GameManager.AllResources.Where(item => Type.Contains(item.StorageType)).ToList();
    }


    public bool CanStoreResource(Resource r)
    {
        return Type.Contains(r.StorageType);
    }
	
	
	public override SerializableModel GetModel()
    {
        var model = new WarehouseBuildingSerializableModel(base.GetModel() as BuildingSerializableModel)
        {
            StoredResources = new StoredResources.Model(StoredResources)
        };
        return model;
    }

    public override void LoadModel(SerializableModel model)
    {
        var warehouseBuildingModel = model as WarehouseBuildingSerializableModel;
        // Stored before the base load so Awake and Start find the restored store.
        _loadedStoredResources = warehouseBuildingModel.StoredResources.GetObject(this);
        base.LoadModel(warehouseBuildingModel);
    }
}
