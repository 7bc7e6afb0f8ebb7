// Written for the port: live animals traded and transported as a resource.
public class AnimalAsResource : Resource
{
}
