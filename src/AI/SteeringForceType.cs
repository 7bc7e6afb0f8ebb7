// Written for the port: the steering behaviour an agent follows.
namespace Assets.Scripts.AI
{
    public enum SteeringForceType
    {
        None,
        Seek,
        Flee,
        Arrival,
        Wander,
        Floking
    }
}
