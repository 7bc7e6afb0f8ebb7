// Written for the port: StaffCoroutines compares an Entrance's type with EntranceType.Normal, the
// plain opening without a door to open (Entrance.EntranceType.Entrance).
public static class EntranceType
{
    public const Entrance.EntranceType Normal = Entrance.EntranceType.Entrance;
}
