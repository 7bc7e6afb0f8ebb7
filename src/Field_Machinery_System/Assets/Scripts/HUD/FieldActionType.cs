// Written for the port: the work that the field modal orders on a field.
public enum FieldActionType
{
    Plowing,
    Cultivating,
    Fertilizing,
    Sowing,
    Watering,
    Spraying,
    Harvesting,
    Baling,
    CollectingBales
}
