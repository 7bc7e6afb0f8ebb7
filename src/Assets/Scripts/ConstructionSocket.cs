// Written for the port: a place on a building under construction where a stock of material lies:
// StockSize pieces along x, y and z (Building.FillConstructionSocket).
using UnityEngine;

public class ConstructionSocket : MonoBehaviour
{
    public ConstructionMaterialType Material;
    public Vector3 StockSize = Vector3.one;
}
