/*
 * Chemical resource asset. OnEnable marks its Type as ChemicalResources, and the amount used per
 * action is AmountPerSquareMeter times the area, so 0.01 over 500 square meters gives 5.
 */
using Assets.Scripts;
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/Chemical Resource")]
public class ChemicalResource : Resource
{
    public string SpryingMachine;
    public float AmountPerSquareMeter = 0.01f;
    public ChemicalType ChemicalType;
    public Color BaseColor;

    public void OnEnable()
    {
        Type = ResourceModType.ChemicalResources;
    }

    public override float GetAmountPerAction(float areaSize)
    {
        return AmountPerSquareMeter * areaSize;
    }


    /// <summary>
    /// Delegates to Resource so equality stays based on the name.
    /// </summary>
    public override bool Equals(object other)
    {
        return base.Equals(other);
    }
    public override int GetHashCode()
    {
        return base.GetHashCode();
    }
}
