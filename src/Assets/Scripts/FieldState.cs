// Written for the port: the states of a field. ORDER MATTERS: the code compares states
// (FieldModal: "> Growth" locks plowing/fertilizing, ">= Seeding" locks sowing; Field: ">= Seedling"
// means a plant is on the field, ">= Fruiting" lets it overripen; scenario conditions count fields
// ">= " a state; HiveBuidling takes Growth..Fruiting as the flowering time). So the states follow
// the season's work: preparing, sowing, growing, harvest, hay and bales. Saves store the int value.
// The name after "FieldState." is a localization term (Field.LocalizedState).
namespace Assets.Scripts
{
    public enum FieldState
    {
        None,
        Plowing,
        Plowed,
        Cultivating,
        Cultivated,
        Fertilizing,
        Fertilized,
        Seeding,
        Planted,
        Seedling,
        Growth,
        Watering,
        Spraying,
        Fruiting,
        Harvesting,
        HarvestingPaused,
        Harvest,
        Clearing,
        Raking,
        Cut,
        Baling,
        Interrupted,
        BalingPaused,
        Baled,
        Bales,
        CollectingBales,
        Wrapping,
        CollectedBales,
        Simple,
        Dead
    }
}

// Bounds of the season when plants stand on fields (TopBar warns of frost between them).
public enum FieldStates
{
    Prepare = (int)Assets.Scripts.FieldState.Seeding,
    Harvested = (int)Assets.Scripts.FieldState.Cut
}
