// Written for the port: the enums of resources. Mods and assets name them; saves store them as ints.

public enum ResourceModType
{
    AnimalResources,
    ChemicalResources,
    FertilizingResources,
    FoliageResources,
    HoneyResource,
    OtherResource,
    ProductionResource,
    SeedResources
}

// The storage kind of a resource; warehouses hold a set of them. "Seeds" is the mods' default
// (GameManager parses it by name).
public enum ResourceType
{
    Seeds,
    Creals,
    HayAndStraw,
    Haylages,
    Manure,
    Agrochemicals,
    Dairy,
    ButtlesAndJars
}

// Undefined means "take it from the storage type" (Resource.LocalizedUnit); its name plus "Unit"
// is a localization term.
public enum UnityOfMeasure
{
    Undefined,
    Amount,
    Unit,
    Volume,
    Weight
}

public enum ChemicalType
{
    None,
    Herbs,
    Insects,
    Fungs
}
