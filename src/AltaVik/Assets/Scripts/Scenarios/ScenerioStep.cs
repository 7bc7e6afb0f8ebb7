/*
 * Serializable data for one scenario step. It holds the step's conditions and text keys, the
 * buildings, machines and resources it unblocks or blocks, and a money value. It also holds a
 * tutorial step name plus resource and funding entries.
 */
using System;

[Serializable]
public class ScenerioStep
{
    public ScenerioCondition[] ScenerioConditions;
    /// <summary>
    /// Declared as a property rather than a field, so Unity's serializer does not store it and it
    /// stays runtime-only state.
    /// </summary>
    public Boolean InfoShown { get; set; }

    public String TextKey;
    public String HeaderTextKey;

    public String[] UnblockedBuildings;
    public String[] UnblockedMachines;
    public String[] UnblockedResources;

    /// <summary>
    /// These flags sit beside the name lists that follow, and each covers a whole category.
    /// </summary>
    public Boolean UnblockAllBuildings;
    public Boolean UnblockAllMachines;
    public Boolean UnblockAllResources;

    public String[] BlockedBuildings;
    public String[] BlockedMachines;
    public String[] BlockedResources;
    public BuildingType[] BlockedBuildingTypes;

    public float Money;

    public string TutorialStep;
    public ScenerioResource[] Resources;
    public ScenerioFunding Funding;
}
