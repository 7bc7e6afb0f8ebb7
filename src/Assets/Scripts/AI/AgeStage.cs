// Written for the port: an animal's age. ORDER MATTERS: AnimalsBuilding.SpawnAnimal(int) casts
// its argument, and spawns babies with 0. Mature is the name Animal gives to Adult.
public enum AgeStage
{
    Baby,
    Adult,
    Old,
    Mature = Adult
}
