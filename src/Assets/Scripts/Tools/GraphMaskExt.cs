// Written for the port: A* graph masks (bit i selects graph i of AstarPath). Graph 0 is the one
// vehicles drive on, graph 1 the one staff walk on (roads lower its penalty), graph 2 takes only
// colliders into account (the road planner).
public static class GraphMaskExt
{
    public const int Vehicles = 1 << 0;
    public const int Staff = 1 << 1;
    public const int OnlyColliders = 1 << 2;
}
