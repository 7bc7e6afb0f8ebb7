// Written for the port: what a terrain stamp paints (road surfaces, worked field soil).
public enum TerrainStampType
{
    Road_Asphalt,
    Road_Paved,
    Road_Dirt,
    Field_Cultivated,
    Field_Plowed
}
