// Written for the port: one product of an animal: the resource and the amount per day, a random
// value between AmountPerDay.x and AmountPerDay.y.
using System;
using UnityEngine;

[Serializable]
public class ResourceAnimalProduction
{
    public Resource Resource;
    public Vector2 AmountPerDay;
}
