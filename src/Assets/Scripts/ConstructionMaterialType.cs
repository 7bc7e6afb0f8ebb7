// Written for the port: the kinds of construction material.
public enum ConstructionMaterialType
{
    Fence
}
