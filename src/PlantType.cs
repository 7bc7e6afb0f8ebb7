// Written for the port: the kind of plant (grain is the default of mods read from INI files).
public enum PlantType
{
    Grain,
    Bush,
    Tree
}
