// Written for the port: a resource produced by animals (milk, eggs, wool...).
public class AnimalResource : Resource
{
    protected virtual void OnEnable()
    {
        Type = ResourceModType.AnimalResources;
    }
}
