/*
 * Plain mutable class bundling a resource, an integer amount and two boolean flags, with no
 * behavior of its own.
 */
using UnityEngine.Events;

public class TradeResourcesStruct
{
    public Resource resource;
    public int resourceAmount;
    public bool infinityResource;
    public bool isOnRes;
}
