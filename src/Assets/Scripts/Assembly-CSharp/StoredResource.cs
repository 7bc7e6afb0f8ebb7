/*
 * Represents a quantity of one resource together with its expiry moment in game time. The expiry
 * defaults to now plus the resource's expiration days converted by GameTimeDaysMultiplier, and
 * cooler storage extends it by 30% of that span. Harvest applies the global produce multiplier and
 * reports the amount to LogisticManager. The nested Model saves the resource name, amount and raw
 * expiry; IsProduced and IsStoredInCooler are not saved.
 */
using Assets.Scripts;
using I2.Loc;
using System;
using UnityEngine;

[System.Serializable]
public class StoredResource
{
    public Resource Resource;
    public float Amount;
    public float ExpireDate;

    public bool IsProduced;

    public StoredResource()
    {
    }

    public StoredResource(Resource r, float amount, float? expireDate = null) : this()
    {
        Resource = r;
        Amount = amount;
        if (expireDate.HasValue)
        {
            ExpireDate = expireDate.Value;
        }
        else
        {
            // Dividing days by GameTimeDaysMultiplier gives game-time units: 30 days with a
            // multiplier of 10 adds 3.
            ExpireDate = TimeManager.Instance.GameTime + r.ExpirationDateOffset / TimeManager.GameTimeDaysMultiplier;
        }
    }

    public static StoredResource Harvest(Resource r, float amount, bool produced = true)
    {
        // The multiplied amount is both stored and reported as produced.
        amount *= Balancer.ProduceMultiplier;
        var result = new StoredResource(r, amount);
        result.ExpireDate = TimeManager.Instance.GameTime + r.ExpirationDateOffset / TimeManager.GameTimeDaysMultiplier;
        if (produced)
        {
            LogisticManager.Instance.Produced(r, amount);
        }
        
        return result;
    }

    public float ExpireDateWithOffset
    {
        get
        {
            if (IsStoredInCooler)
            {
                // Cooler storage adds 0.3 of the full offset, so a 30-day resource lasts 9 days
                // longer.
                return ExpireDate + Resource.ExpirationDateOffset * 0.3f / TimeManager.GameTimeDaysMultiplier;
            }
            return ExpireDate;
        }
    }

    public bool IsAlmostExpired
    {
        get
        {
            // Converts the remaining game time back to days. Items with 14 or fewer days left
            // count as almost expired, and so do items that have already expired.
            return (ExpireDateWithOffset - TimeManager.Instance.GameTime) * TimeManager.GameTimeDaysMultiplier <= 14;
        }
    }

    public bool IsExpired
    {
        get
        {
            return ExpireDateWithOffset < TimeManager.Instance.GameTime;
        }
    }
    

    public string LocalizedExpireDate
    {
        get
        {
            return TimeManager.GameToRealTime(ExpireDateWithOffset).ToString(LocalizationManager.GetTermTranslation("DateFormat"));
        }
    }

    public bool IsStoredInCooler { get; set; }


    [System.Serializable]
    public class Model
    {
        public Resource.Model ResourceModel;

        public float Amount;

        public float ExpireDate;

        public Model()
        {
        }

        public Model(StoredResource storedResource)
        {
            if (storedResource == null)
                Debug.Log("storedResource is null");
            this.ResourceModel = new Resource.Model(storedResource.Resource);
            this.Amount = storedResource.Amount;
            this.ExpireDate = storedResource.ExpireDate;
        }

        public StoredResource GetObject()
        {
            Resource resource = this.ResourceModel.GetObject();
            if (resource == null)
            {
                return null;
            }
            // The saved ExpireDate is passed in, so the constructor keeps it instead of computing
            // a fresh one.
            return new StoredResource(resource, this.Amount, this.ExpireDate);
        }
    }
}
