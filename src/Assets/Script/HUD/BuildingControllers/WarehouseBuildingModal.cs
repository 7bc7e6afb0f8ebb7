/*
 * Shows a warehouse's contents. Resources still on their way by vehicle are listed first, without
 * click handling, followed by the stored resources. Clicking a stored entry opens either a
 * transfer to another warehouse or the market, then closes the panel.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;


public class WarehouseBuildingModal : BuildingModal
{
    [Header("HUD Objects")]
    public Transform ResourcesList;
    public Text BuildingCapacity;
    public Text PriceMonthly;
    public Text ResourceTypeValue;
    
    private WarehouseBuilding _warehouseBuilding;
    
    /// <summary>
    /// Returns the warehouse currently shown.
    /// </summary>
    public WarehouseBuilding AnimalsBuilding
    {
    	get { return _warehouseBuilding; }
    }

    public void SetData(WarehouseBuilding building)
    {
        Building = building;
        _warehouseBuilding = building;

        //update price
        string convertedPrice = _warehouseBuilding.GetMonthly.ToString("#,0", GameManager.NumberFormatter);
        PriceMonthly.text = convertedPrice + " / " + I2.Loc.LocalizationManager.GetTermTranslation("Monthly");

        //Update resource types accepted
        string resourceTypes = string.Empty;
        // Joins the localized names of the accepted types. "A, B, " loses its trailing space and
        // then its comma, leaving "A, B".
        foreach (var item in _warehouseBuilding.Type)
        {
            resourceTypes += I2.Loc.LocalizationManager.GetTermTranslation("RESOURCETYPE." + item.ToString()) + ", ";
        }
        resourceTypes = resourceTypes.TrimEnd();
        resourceTypes = resourceTypes.TrimEnd(',');
        ResourceTypeValue.text = resourceTypes;
    }

    public void Show(WarehouseBuilding building)
    {
        SetData(building);
        Refresh();
        base.Show(building);
    }

    public override void Refresh()
    {
        foreach (Transform child in ResourcesList)
        {
            Destroy(child.gameObject);
        }

        // Takes undelivered delivery calls aimed at this warehouse that have no _field set, so
        // only the vehicles' loads in transit are listed here.
        var deliveringresourcesCalls = LogisticManager.Instance.Calls
            .Where(c => c is DeliveringResourcesCall)
            .Select(c => c as DeliveringResourcesCall)
            .Where(c => c.WarehouseBuilding == _warehouseBuilding &&
            !c.IsDelivered &&
            c._field == null);

        if (deliveringresourcesCalls != null)
        {
            foreach (var call in deliveringresourcesCalls)
            {
                if (call != null && call.Vehicle != null && call.Vehicle.StoredResources != null)
                {
                    foreach (var sResource in call.Vehicle.StoredResources.StoredResourcesList)
                    {
                        WarehouseListItem.Instantiate(ResourcesList, sResource, null, "ResourceBeingDelivered", true, null);
                    }
                    
                }
            }
        }

        // Amounts below 0.01 are left out.
        var availableStoredResourcesList = _warehouseBuilding.StoredResources.StoredResourcesList.Where(item => item.Amount >= 0.01f);
        foreach (var itemStoredResource in availableStoredResourcesList)
        {
            WarehouseListItem.Instantiate(ResourcesList, itemStoredResource, OnClickWarehouseListItem, null, true, _warehouseBuilding.StoredResources);
        }

        if (BuildingCapacity != null)
        {
            // Rounding to two decimals before flooring makes 12.996 show as 13 rather than 12.
            float capa = (float)System.Math.Round(_warehouseBuilding.StoredResources.StoredCapacity,2);
            
            BuildingCapacity.text = string.Format(I2.Loc.LocalizationManager.GetTermTranslation("BUILDING.Capacity"), Mathf.FloorToInt(capa) , Mathf.FloorToInt(_warehouseBuilding.GetCapacity));
        }

        base.Refresh();
    }

    public void OnClickWarehouseListItem(StoredResource sResource)
    {
        // Holding left Shift opens a warehouse chooser and then a mover from this warehouse to the
        // chosen one. Otherwise the market opens for one unit.
        if (Input.GetKey(KeyCode.LeftShift))
        {
            WarehouseChooserModal.Choose(
                w =>
                {
                    if (w != null)
                    {
                        ResourceMoverModal.Create(sResource, w, _warehouseBuilding);
                    }
                }, true, sResource.Resource, _warehouseBuilding);
        }
        else
        {
            MarketModal.Instantiate(sResource, 1);
        }

        Close();
    }
}
