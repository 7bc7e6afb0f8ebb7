// Written for the port: kinds of generated vegetation. The values are SeasonsManager.AddTree's
// kinds: 1 trees (Terrain/Trees), 2 details (Terrain/Details), 3 bushes (Terrain/bushes).
public enum EnviroTreeType
{
    Spruce = 1,
    Birch = 2,
    Fir = 3
}
