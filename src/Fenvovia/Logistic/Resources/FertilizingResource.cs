// Written for the port: fertilizer (manure, mineral fertilizers) spread on fields.
public class FertilizingResource : Resource
{
    public string FertilizingMachine;
    public float AmountPerSquareMeter = 0.1f;

    public void OnEnable()
    {
        Type = ResourceModType.FertilizingResources;
    }

    public override float GetAmountPerAction(float areaSize)
    {
        return AmountPerSquareMeter * areaSize;
    }
}
