/*
 * Serializable data record pairing a resource name string with a float amount.
 */
using System;

[Serializable]
public class ScenerioResource
{
    public string Resource;
    public float Amount;
}
