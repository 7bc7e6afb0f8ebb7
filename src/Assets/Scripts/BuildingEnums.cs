// Written for the port: building sizes and types. ORDER MATTERS for BuildingSize: the code
// compares sizes (OwnersBuildingModal: "> S" to buy land, "< M" for the trade frequency).
public enum BuildingSize
{
    None,
    S,
    M,
    L,
    XL
}

public enum BuildingType
{
    Warehouse,
    Animals,
    Garage,
    Production,
    Staff,
    Irrigation,
    Electric,
    Scarecrow,
    Decoration
}
