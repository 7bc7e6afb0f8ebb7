/// <summary>
/// A building call whose target is a warehouse; it exposes that warehouse, restored by casting the
/// base Building after loading.
/// </summary>
public class WarehouseBuildingCall : BuildingCall
{
    protected WarehouseBuildingCall(WarehouseBuilding warehouseBuilding) : base(warehouseBuilding)
    {
        WarehouseBuilding = warehouseBuilding;
    }
    public WarehouseBuildingCall(Model model)
        : base(model)
    {
        WarehouseBuilding = Building as WarehouseBuilding;
    }

    public WarehouseBuilding WarehouseBuilding { get; private set; }
}
