// Written for the port: the parts of the tutorial. The welcome parts come first, in the order
// TutorialCampaign.WelcomeTutorial counts them (0..4).
public enum TutorialPartId
{
    MenuBottomUI,
    MenuTopUI,
    MinimapUI,
    TaskUI,
    FinishTutorial,
    GeneralTutorial,
    AnimalsWindowUI,
    WarehouseWindowUI,
    ProductionWindowUI,
    StaffHouseWindowUI,
    StaffWindowUI,
    GarageWindowUI,
    MachineWindowUI,
    IrrigationWindowUI,
    WindturbineWindowUI,
    FieldWindowUI,
    ApiaryWindowUI,
    OwnersBuildingWindowUI,
    MachineMarketWindowUI,
    MarketWindowUI,
    ScareCrowTutorial
}
