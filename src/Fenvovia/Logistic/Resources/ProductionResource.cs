// Written for the port: a product of a production building; its price follows its base resource.
public class ProductionResource : Resource
{
    public Resource BaseResource;

    public void OnEnable()
    {
        Type = ResourceModType.ProductionResource;
    }
}
