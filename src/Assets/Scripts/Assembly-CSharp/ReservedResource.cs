/*
 * Tracks an amount of one resource reserved in a building's StoredResources and how much of it has
 * been withdrawn. TakeReserved pulls portions through StoredResources.TakeReserved and adds them
 * to AmountTaken; ReleaseReserved hands only the untaken remainder back. The nested Model saves
 * the building by Id and the resource by name, and GetObject rebuilds the reservation after a load
 * with AmountTaken restored.
 */
using System.Linq;
using UnityEngine;

public class ReservedResource
{
    public Building Building;
    public StoredResources StoredResources;
    public Resource ResourceReserved;
    public float AmountReserved;
    public ReservedResource(Building building, StoredResources storedResources, Resource resourceReserved, float amountReserved)
    {
        Building = building;
        StoredResources = storedResources;
        ResourceReserved = resourceReserved;
        AmountReserved = amountReserved;
    }

    public float AmountTaken { get; set; }
    /// <summary>
    /// True once withdrawals reach or pass the reservation, for example 10 reserved and 10 taken.
    /// </summary>
    public bool IsAllTaken { get { return AmountTaken >= AmountReserved; } }

    public float Rest { get { return AmountReserved - AmountTaken; } }

    public StoredResource TakeReserved(float maxAmount)
    {
        // Caps the request at the untaken remainder: with 10 reserved, 7 taken and maxAmount 5,
        // only 3 is requested.
        StoredResource sr = StoredResources.TakeReserved(ResourceReserved, Mathf.Min(maxAmount, AmountReserved - AmountTaken));
        if (sr == null)
            return null;

        // Adds the amount actually returned, not the amount requested, so AmountTaken follows what
        // the store handed out.
        AmountTaken += sr.Amount;
        return sr;
    }

    public void ReleaseReserved()
    {
        // A fully taken reservation has nothing left to release; otherwise only AmountReserved
        // minus AmountTaken goes back.
        if (IsAllTaken)
            return;
        StoredResources.ReleaseReserved(ResourceReserved, AmountReserved - AmountTaken);
    }

    [System.Serializable]
    public class Model
    {
        public System.Guid BuildingId;

        public Resource.Model ResourceReservedModel;

        public float AmountReserved;

        public float AmountTaken;

        public Model()
        {
        }

        public Model(ReservedResource reservedResource)
        {
            if (reservedResource != null)
            {
                if (reservedResource.Building != null)
                {
                    this.BuildingId = reservedResource.Building.Id;
                }
                this.ResourceReservedModel = new Resource.Model(reservedResource.ResourceReserved);
                this.AmountReserved = reservedResource.AmountReserved;
                this.AmountTaken = reservedResource.AmountTaken;
            }
        }

        public ReservedResource GetObject()
        {
            // Returns null when no building in LogisticManager still has the saved Id, or when no
            // resource was saved.
            Building building = LogisticManager.Instance.Buildings.FirstOrDefault((Building w) => w.Id == this.BuildingId);
            if (building == null)
            {
                return null;
            }
            if (this.ResourceReservedModel == null)
            {
                return null;
            }
            return new ReservedResource(building, building.StoredResources, this.ResourceReservedModel.GetObject(), this.AmountReserved)
            {
                AmountTaken = this.AmountTaken
            };
        }
    }
}
