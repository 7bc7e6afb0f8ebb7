/*
 * Serializable record of one trade resource entry: its name, amount, infinity flag and IsOnRes
 * flag, all set by the four-argument constructor.
 */
using System;
using UnityEngine;

[Serializable]
public class TradeResourceSaveModal : SerializableModel
{
    public string Resource;
    public int ResourceAmount;
    public bool ResourceInfinity;
    public bool IsOnRes;

    public TradeResourceSaveModal()
    {
    }

    public TradeResourceSaveModal(string rName, int rAmount, bool rInfinity, bool rIsOn)
    {
        Resource = rName;
        ResourceAmount = rAmount;
        ResourceInfinity = rInfinity;
        IsOnRes = rIsOn;
    }

}
