// Written for the port: honey from the apiary; an animal resource (ApiaryBuilding picks it from
// GameManager.AnimalResources), optionally bound to a plant the bees must find on a field.
public class HoneyResource : AnimalResource
{
    public Plant NeededPlant;
    public bool NeedPlant;

    protected override void OnEnable()
    {
        Type = ResourceModType.HoneyResource;
    }
}
