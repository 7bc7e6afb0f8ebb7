// Written for the port: stages of a plant's growth as field states; HiveBuidling compares a
// field's State with them (bees gather while the crop flowers: from Full up to Premature).
using Assets.Scripts;

public static class PlantProcess
{
    public const FieldState Full = FieldState.Growth;
    public const FieldState Premature = FieldState.Fruiting;
}
