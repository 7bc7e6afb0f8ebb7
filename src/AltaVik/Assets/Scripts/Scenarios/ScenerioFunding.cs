/*
 * Serializable data record pairing a display string with a float amount.
 */
using System;

[Serializable]
public class ScenerioFunding
{
    public string Text;
    public float Amount;
}
