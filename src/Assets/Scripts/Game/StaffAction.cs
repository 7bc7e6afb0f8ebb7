// Written for the port: what a staff member is doing, shown in the staff modal.
public enum StaffAction
{
    None,
    StaffIdling,
    StaffWandering,
    StaffWondering,
    StaffWorkingField,
    StaffWorkingAtBuilding
}
