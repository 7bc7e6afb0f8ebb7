/*
 * Tracks amounts of resources held by one store against a capacity, with a separate list for
 * amounts set aside by reservations. Entries are looked up by the resource's DisplayName; adding
 * merges into an existing entry and blends expiry dates by amount, while taking returns the amount
 * removed or a new entry carrying the source's expiry date. When IsWarehouse is set, each change
 * is also queued on TopBar as a signed delta, and the attached Building's modal is refreshed. The
 * nested Model turns a store into a serializable snapshot and back.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using UnityEngine;

public class StoredResources
{
    public bool IsWarehouse { get; set; }
    public bool IsStoredInCooler { get; set; }
    public List<StoredResource> StoredResourcesList { get; private set; }
    /// <summary>
    /// Each access builds a new list; Resources follows list order, ASC and DESC sort by stored
    /// amount.
    /// </summary>
    public List<Resource> Resources => StoredResourcesList.Select(sr => sr.Resource).ToList();
    public List<Resource> ResourcesASC => StoredResourcesList.OrderBy(sr => sr.Amount).Select(sr => sr.Resource).ToList();
    public List<Resource> ResourcesDESC => StoredResourcesList.OrderByDescending(sr => sr.Amount).Select(sr => sr.Resource).ToList();
    public List<StoredResource> ReservedStoredResourcesList { get; private set; }
    public Building Building;
    public float Capacity { get; set; }
    /// <summary>
    /// Only StoredResourcesList counts, so reserved amounts free capacity. Example: capacity 10
    /// with 4 stored gives 6. Add does not consult capacity, so this can fall below zero.
    /// </summary>
    public float AvailableCapacity => Capacity - StoredCapacity;
    public float StoredCapacity
    {
        get
        {
            var res = 0f;
            foreach (var sr in StoredResourcesList)
            {
                res += sr.Amount;
            }
            return res;
        }
    }
    public Resource Resource
    {
        get
        {
            if (Resources.Count == 0) return null;
            // The first entry in list order, or null when nothing is stored.
            return Resources[0];
        }
    }
    public bool HasCapacity => AvailableCapacity > 0;
    /// <summary>
    /// The 0.0001 threshold treats tiny float leftovers as empty.
    /// </summary>
    public bool HasAny => StoredCapacity > 0.0001f;
    /// <summary>
    /// Passed to the destination's Add by Move and MoveAll: when true the source's expiry date
    /// travels with the goods, when false a fresh one is computed.
    /// </summary>
    public bool UseExpired = true;

    public StoredResources(float capacity, bool useExpired = true)
    {
        StoredResourcesList = new List<StoredResource>();
        ReservedStoredResourcesList = new List<StoredResource>();
        UseExpired = useExpired;
        // A non-positive capacity is replaced by 1.
        if (capacity <= 0)
        {
            capacity = 1f;
        }
        Capacity = capacity; ;
    }

    public StoredResources(float capacity, bool useExpired, Building b)
    {
        StoredResourcesList = new List<StoredResource>();
        ReservedStoredResourcesList = new List<StoredResource>();
        UseExpired = useExpired;
        if (capacity <= 0)
        {
            capacity = 1f;
        }
        Capacity = capacity; ;
        // The Building passed here only sets the cooler flag; the Building field itself stays
        // unset.
        SetIsCooler(b);
    }

    /// <summary>
    /// Only the stored list is emptied; reservations stay, and capacity changes only for a positive
    /// value.
    /// </summary>
    public void Clear(float newCapacity = 0)
    {
        StoredResourcesList.Clear();
        if (newCapacity > 0)
            Capacity = newCapacity;
    }

    public void SetCapacity(float newCapacity = 0)
    {
        if (newCapacity > 0)
            Capacity = newCapacity;
    }

    /// <summary>
    /// Only ever sets the flag to true; it is never reset here.
    /// </summary>
    public void SetIsCooler(Building b)
    {
        if (b.Name == "WarehouseWithCooler")
        {
            IsStoredInCooler = true;
        }
    }

    public bool HasResource(Resource resource)
    {
        return Amount(resource) > 0f;
    }

    public float Amount(Resource resource)
    {
        var storedResource = Get(resource);
        if (storedResource == null)
        {
            return 0f;
        }
        return storedResource.Amount;
    }

    public StoredResource Get(Resource resource)
    {
        if (resource == null || StoredResourcesList == null)
        {
            return null;
        }
        // Matches by DisplayName rather than by reference, returning the first such entry.
        var res = StoredResourcesList.FirstOrDefault(item => item.Resource != null && item.Resource.DisplayName == resource.DisplayName);
        return res;
    }

    public List<StoredResource> GetAll(List<Resource> resources)
    {
        // Unlike Get, this uses the list's Contains, so it matches by Resource equality, not
        // DisplayName.
        return StoredResourcesList.Where(item => resources.Contains(item.Resource)).ToList();
    }

    /// <summary>
    /// Returns null when empty or when the largest amount is 0; on ties the first entry wins.
    /// </summary>
    public StoredResource MaxStoredResource()
    {
        if (StoredResourcesList.Count == 0)
            return null;

        var maxStoredResourceAmount = StoredResourcesList.Max(i => i.Amount);
        if (maxStoredResourceAmount == 0)
            return null;

        return StoredResourcesList.First(x => x.Amount == maxStoredResourceAmount);
    }

    public float Move(StoredResources destination, Resource resource, float amount = -1f, bool UnitsMetters = true)
    {
        if (!HasResource(resource)) return 0;
        // A negative amount means fill the destination's free space, floored for count units: 3.7
        // free becomes 3.
        if (amount < 0)
        {
            if (resource.Unit == UnityOfMeasure.Amount)
                amount = Mathf.Floor(destination.AvailableCapacity);
            else
                amount = destination.AvailableCapacity;
        }
        if (amount > 0)
        {
            // Take2 may floor the amount further for count units, and the destination's capacity
            // is not checked for an explicit amount.
            var taken = Take2(resource, amount, UnitsMetters);
            if (taken == null) return 0;
            destination.Add(taken, UseExpired);
            return taken.Amount;
        }
        return 0;
    }

    public bool MoveAll(StoredResources destination)
    {
        // Reports whether the destination had room beforehand, but everything is moved regardless.
        var res = destination.AvailableCapacity >= StoredCapacity;
        while (HasAny && StoredResourcesList.Count > 0)
        {
            // Each pass empties the first entry: Take with no amount removes it once the rest is
            // under 0.001, and empty or null entries are dropped directly, so the loop advances.
            if (StoredResourcesList[0] != null && StoredResourcesList[0].Amount > 0)
            {
                var expireDate = StoredResourcesList[0].ExpireDate;
                destination.Add(StoredResourcesList[0].Resource, Take(StoredResourcesList[0].Resource), expireDate, UseExpired);
            }
            else
            {
                StoredResourcesList.RemoveAt(0);
            }
        }
        return res;
    }

    public float Take(Resource resource, float amount = -1f, bool removeLeftover = true, bool addToDynamic = true)
    {
        var storedResource = Get(resource);
        if (storedResource == null || storedResource.Amount == 0) return 0;
        // A negative amount takes everything. Example: 5 stored and 7 asked gives 5.
        var amountToTake = amount < 0 ? storedResource.Amount : Mathf.Min(storedResource.Amount, amount);
        storedResource.Amount -= amountToTake;
        // Entries under 0.001 are removed so float residue does not linger in the list.
        if (removeLeftover && storedResource.Amount < 0.001f)
            StoredResourcesList.Remove(storedResource);
        if (IsWarehouse && addToDynamic)
        {
            // Warehouses report the removal as a negative delta.
            TopBar.Instance.DynamicWatchedResource.Enqueue(new StoredResource(resource, -amountToTake));
        }
        Building?.RefreshModalIfExists();
        return amountToTake;
    }

    /// <summary>
    /// Reports how much could be taken without removing it, but with unitMatters on a count
    /// resource it first floors the stored amount itself, e.g. 4.6 becomes 4.
    /// </summary>
    public float Check(Resource resource, float amount = -1f, bool unitMatters = false)
    {
        var storedResource = Get(resource);
        if (storedResource == null || storedResource.Amount == 0) return 0;
        if (unitMatters && resource.Unit == UnityOfMeasure.Amount)
            storedResource.Amount = Mathf.Floor(storedResource.Amount);
        var amountToTake = amount < 0 ? storedResource.Amount : Mathf.Min(storedResource.Amount, amount);
        return amountToTake;
    }

    public StoredResource Take2(Resource resource, float amount = 0, bool UnitMetters = true, bool addToDynamic = true)
    {
        var storedResource = Get(resource);
        if (storedResource == null || storedResource.Amount == 0) return null;
        // Here an amount of 0 or less means everything, while in Take 0 takes nothing.
        var amountToTake = amount <= 0 ? storedResource.Amount : Mathf.Min(storedResource.Amount, amount);
        if (UnitMetters && storedResource.Resource.Unit == UnityOfMeasure.Amount)
        {
            // Example: 2.5 stored of a count resource and 3 asked gives min 2.5, floored to 2,
            // leaving 0.5 behind.
            amountToTake = Mathf.Floor(amountToTake);
        }
        if (amountToTake == 0) return null;
        storedResource.Amount -= amountToTake;
        var expireDate = storedResource.ExpireDate;
        // The entry is removed only at exactly zero, unlike Take's 0.001 threshold.
        if (storedResource.Amount == 0)
            StoredResourcesList.Remove(storedResource);
        if (IsWarehouse && addToDynamic)
        {
            TopBar.Instance.DynamicWatchedResource.Enqueue(new StoredResource(resource, -amountToTake));
        }
        Building?.RefreshModalIfExists();
        // A new entry is returned; the source keeps its own expiry date for what remains.
        return new StoredResource(resource, amountToTake) { ExpireDate = expireDate };
    }

    public void RemoveResource(Resource resource)
    {
        var storedResource = Get(resource);
        if (storedResource == null)
            return;
        StoredResourcesList.Remove(storedResource);
    }

    public float  Add(StoredResource storedResource, bool useSourceExpired = true)
    {
        if (storedResource == null) return 0f;
        // Forwards the entry's own expiry date, which is kept when useSourceExpired is true.
        return Add(storedResource.Resource, storedResource.Amount, storedResource.ExpireDate, useSourceExpired);
    }

    public float AddAll(StoredResource[] storedResources)
    {
        if (storedResources == null || storedResources.Length == 0) return 0f;
        var res = 0f;
        foreach(var resource in storedResources)
        {
            // Adds with the default useSourceExpired, so each entry keeps its expiry date; the
            // result is the sum of the amounts.
            res += Add(resource);
        }
        return res;
    }

    public float Add(Resource resource, float amount, float expireDate = 0, bool useSoruceExpired = true)
    {
        if (resource == null) return 0;
        // A zero date or an ignored source date means a fresh expiry counted from the current game
        // time.
        if (expireDate == 0 || !useSoruceExpired)
            expireDate = TimeManager.Instance.GameTime + resource.ExpirationDateOffset / TimeManager.GameTimeDaysMultiplier;

        var storedResource = Get(resource);
        if (storedResource == null)
        {
            storedResource = new StoredResource() { Resource = resource, ExpireDate = expireDate };
            StoredResourcesList.Add(storedResource);
        }
        // The expiry date is an amount-weighted blend: 10 units expiring at 100 plus 30 expiring
        // at 200 give t = 30 / 40 = 0.75, so 175. For a new entry t is 1 and the incoming date is
        // used.
        storedResource.ExpireDate = Mathf.Lerp(storedResource.ExpireDate, expireDate, amount / (storedResource.Amount + amount));
        storedResource.Amount += amount;
        // Negative amounts are accepted, and an entry brought to exactly zero is removed.
        if (storedResource.Amount == 0)
            StoredResourcesList.Remove(storedResource);
        if (IsWarehouse)
        {
            TopBar.Instance.DynamicWatchedResource.Enqueue(new StoredResource(resource, amount));
        }
        Building?.RefreshModalIfExists();
        // The cooler flag is copied onto the entry on every add; the amount is returned as given,
        // without any capacity limit.
        storedResource.IsStoredInCooler = this.IsStoredInCooler;
        return amount;
    }

    /// <summary>
    /// Keyed by the Resource object, so entries sharing a reference are summed.
    /// </summary>
    public Dictionary<Resource, float> AsResourceDictionary
    {
        get
        {
            var res = new Dictionary<Resource, float>();
            for (int i = 0; i < StoredResourcesList.Count; i++)
            {
                if (res.ContainsKey(StoredResourcesList[i].Resource))
                    res[StoredResourcesList[i].Resource] += StoredResourcesList[i].Amount;
                else
                    res.Add(StoredResourcesList[i].Resource, StoredResourcesList[i].Amount);
            }
            return res;
        }
    }

    public void RemoveExpired(List<string> allowed = null)
    {
        // Only warehouses expire goods, and only once game time has started.
        if (TimeManager.Instance.GameTime <= 0 || !IsWarehouse) return;
        var victims = false;
        // Walking backwards lets RemoveAt run without shifting entries not yet visited.
        for (int i = StoredResourcesList.Count - 1; i >= 0; i--)
        {
            var storedResource = StoredResourcesList[i];
            if (storedResource == null) continue;
            if (storedResource.Resource == null) continue;
            if (!storedResource.IsExpired) continue;
            // When a filter is given, only resources whose DisplayName is listed are removed.
            if (allowed != null && !allowed.Contains(storedResource.Resource.DisplayName)) continue;
            if (TopBar.Instance != null && TopBar.Instance.DynamicWatchedResource != null)
                TopBar.Instance.DynamicWatchedResource.Enqueue(new StoredResource(storedResource.Resource, -storedResource.Amount));
            StoredResourcesList.RemoveAt(i);
            victims = true;
        }
        // The building and market list are refreshed only when something was actually removed.
        if (victims)
        {
            Building?.RefreshModalIfExists();
            if (MarketModal.Instance != null)
            {
                MarketModal.Instance.UpdateSellList();
            }
        }
    }
    #region Reservation
    public bool Reserve(StoredResource storedResource)
    {
        return Reserve(storedResource.Resource, storedResource.Amount);
    }

    /// <summary>
    /// Moves the amount out of the stored list into the reserved list, so it no longer counts
    /// against capacity. Take2 floors count units, so asking 2.5 with 3 stored reserves 2 and still
    /// returns true.
    /// </summary>
    public bool Reserve(Resource resource, float amount)
    {
        if (Amount(resource) < amount) return false;
        var reserved = Take2(resource, amount);
        if (reserved == null) return false;
        var storedResource = ReservedStoredResourcesList.FirstOrDefault(item => item != null && item.Resource != null && item.Resource.DisplayName == resource.DisplayName);
        if (storedResource == null)
        {
            ReservedStoredResourcesList.Add(reserved);
        } else
        {
            // Merging keeps the existing reservation's expiry date.
            storedResource.Amount += reserved.Amount;
        }
        Building?.RefreshModalIfExists();
        return true;
    }

    /// <summary>
    /// Hands out up to amount from the reservation without returning anything to storage, or null
    /// when none is reserved.
    /// </summary>
    public StoredResource TakeReserved(Resource resource, float amount)
    {
        var reservedResource = ReservedStoredResourcesList.FirstOrDefault(item => item != null && item.Resource.DisplayName == resource.DisplayName);
        if (reservedResource == null)
            return null;

        var taken = Mathf.Min(reservedResource.Amount, amount);
        reservedResource.Amount -= taken;
        if (reservedResource.Amount == 0)
            ReservedStoredResourcesList.Remove(reservedResource);

        Building?.RefreshModalIfExists();
        
        return new StoredResource(resource, taken, reservedResource.ExpireDate);
    }

    public void ReleaseReserved(Resource resource, float amount)
    {
        if (resource == null) return;
        var reservedResource = ReservedStoredResourcesList.FirstOrDefault(item => item != null && item.Resource != null && item.Resource.DisplayName == resource.DisplayName);
        if (reservedResource == null || reservedResource.Amount == 0)
            return;
        // An amount of 0 releases the whole reservation.
        if (amount == 0)
        {
            amount = reservedResource.Amount;
        }
        amount = Mathf.Min(reservedResource.Amount, amount);
        reservedResource.Amount -= amount;
        if (reservedResource.Amount == 0)
            ReservedStoredResourcesList.Remove(reservedResource);

        // The released part goes back through Add with the reservation's expiry date, so it merges
        // and is reported like any other addition.
        Add(resource, amount, reservedResource.ExpireDate, true);
        // Sweeps out null entries left in the reserved list.
        for (int i = ReservedStoredResourcesList.Count() - 1; i >= 0; i--)
        {
            if (ReservedStoredResourcesList[i] != null) continue;
            ReservedStoredResourcesList.RemoveAt(i);
        }
        Building?.RefreshModalIfExists();
    }
    #endregion
    /// <summary>
    /// Serializable snapshot of a store: stored entries without a resource are dropped, reserved
    /// ones only when null.
    /// </summary>
    [System.Serializable]
    public class Model
    {
        public float Capacity;
        public StoredResource.Model[] StoredResources;
        public StoredResource.Model[] ReservedStoredResources;

        public Model()
        {
        }

        public Model(StoredResources storedResources)
        {
            Capacity = storedResources.Capacity;
            StoredResources = storedResources.StoredResourcesList.Where(r => r != null && r.Resource != null).Select(r => new StoredResource.Model(r)).ToArray();
            ReservedStoredResources = storedResources.ReservedStoredResourcesList.Where(r => r != null).Select(r => new StoredResource.Model(r)).ToArray();
        }

        public StoredResources GetObject(Building b = null)
        {
            // A saved capacity of 0 or less becomes 1 through the constructor; IsWarehouse and
            // Building are not restored here.
            var res = b == null ? new StoredResources(Capacity, true) : new StoredResources(Capacity, true, b);
            foreach (var sr in StoredResources)
            {
                var storedResource = sr.GetObject();
                if (storedResource != null)
                {
                    if (res.IsStoredInCooler)
                    {
                        storedResource.IsStoredInCooler = true;
                    }
                    // Entries go straight into the lists, bypassing Add, so there is no merging
                    // and no TopBar report while loading.
                    res.StoredResourcesList.Add(storedResource);
                }
                    
            }
            foreach (var reserved in ReservedStoredResources)
            {
                var storedResource = reserved.GetObject();
                if (storedResource != null)
                {
                    if (res.IsStoredInCooler)
                    {
                        storedResource.IsStoredInCooler = true;
                    }
                    res.ReservedStoredResourcesList.Add(storedResource);
                }

            }
            return res;
        }
    }
}
