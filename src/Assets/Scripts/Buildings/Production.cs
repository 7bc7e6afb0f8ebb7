/*
 * Describes a recipe that turns an amount of one resource into an amount of another. Production is
 * an editor asset with direct references. Production2 is a serializable form that stores names and
 * resolves them against GameManager lists on every read.
 */
using System.Linq;
using UnityEngine;

[CreateAssetMenu(menuName="Production")]
public class Production : ScriptableObject
{
    public Resource ResourceNeeded;
    public float ResourceAmountNeeded;
    public Ability AbilityImprovingProduction;
    public Resource ResourceProduced;
    public float ResourceProducedAmount;
    
    public bool IsAbilityImprovingProduction
    {
        get
        {
            return AbilityImprovingProduction != null;
        }
    }
}


[System.Serializable]
public class Production2
{
    public string ResourceNeededName;
    public float ResourceAmountNeeded;
    public string ResourceProducedName;
    public float ResourceProducedAmount;
    public bool TakeAboveIsInfinity = false;
    public int TakeAboveAmount = 0;
    public bool isOnRes = false;

    public Resource ResourceNeeded
    {
        get
        {
            // Matches on DisplayName. It returns null if no resource has that name.
            return GameManager.AllResources.FirstOrDefault(item => item.DisplayName == ResourceNeededName);
        }
    }

    public Ability AbilityImprovingProduction
    {
        get
        {
            // Returns the staff ability whose Name equals ResourceProducedName, or null if there
            // is none.
            return GameManager.StaffAbilities.FirstOrDefault(item => item.Name == ResourceProducedName);
        }
    }

    public Resource ResourceProduced
    {
        get
        {
            return GameManager.AllResources.FirstOrDefault(item => item.DisplayName == ResourceProducedName) ;
        }
    }

    public bool IsAbilityImprovingProduction
    {
        get
        {
            return AbilityImprovingProduction != null;
        }
    }
}
