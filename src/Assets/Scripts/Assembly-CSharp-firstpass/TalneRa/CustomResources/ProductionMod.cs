/*
 * Serializable recipe data that Resource.MakeFromMod copies into a building's Production2 list.
 */
using System;
using UnityEngine;

[Serializable]
public class ProductionMod 
{
    public string ResourceNeededName;
    public float ResourceAmountNeeded;
    public string ResourceProducedName;
    public float ResourceProducedAmount;
    public string ProductionBuilding;
}
