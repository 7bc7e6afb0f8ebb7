/*
 * Captures a Staff object as plain serializable fields for saving, and rebuilds a StaffHeader from
 * them on load. The constructor copies traits, wage, stored resources, world position and current
 * assignments. Unity asset references are reduced to names: the head's asset name, and each
 * ability's Name paired with its value in an AbilitySaveModel. AsHeader turns those names back
 * into objects by searching GameManager.StaffHeads and GameManager.StaffAbilities, so those lists
 * must be filled and must hold every saved name.
 */
using System;
using System.Linq;
using UnityEngine;

[Serializable]
public class StaffHeaderSaveModel
{
    public StaffHeaderSaveModel()
    {
    }

    public StaffHeaderSaveModel(Staff staff)
    {
        Female = staff.Female;
        Name = staff.Name;
        Surname = staff.Surname;
        Energy = staff.Energy;
        Head = staff.Head.name;
        Id = staff.Id;
        Abilities = staff.Abilities.Select(
                item => new AbilitySaveModel(item.Key, item.Value))
            .ToArray();
        Colors = staff.Colors;
        WageBase = staff.Header.WageBase;
        this.StoredResources = new StoredResources.Model(staff.StoredResources);
        Position = staff.transform.position;
        // Building, machine and tool are optional; when the staff has none, the matching id or tag
        // keeps its field default.
        if (staff.CurrentBuilding != null)
        {
            CurrentBuildingId = staff.CurrentBuilding.Id;
        }

        if (staff.CurrentMachine != null)
        {
            CurrentMachineId = staff.CurrentMachine.Id;
        }

        if (staff.CurrentTool != null)
        {
            CurrentToolTag = staff.CurrentTool.Tag;
        }

        IsBusy = staff.IsBusy;
        IsVisible = staff.IsVisible;
        SeasonsWorkingTo = staff.SeasonsWorkingTo;
    }

    public bool Female;

    public string Name;

    public string Surname;

    public AbilitySaveModel[] Abilities;

    public float Energy;

    public string Head;

    public Guid Id;

    public Color[] Colors;

    public float WageBase;

    public Vector3 Position;

    public StoredResources.Model StoredResources;

    public string CurrentToolTag;

    public Guid CurrentBuildingId;

    public Guid CurrentMachineId;

    public bool IsBusy;

    public bool IsVisible;

    /// <summary>
    /// OptionalField lets serialized data that lacks this field still load, leaving it at 0.
    /// </summary>
    [global::System.Runtime.Serialization.OptionalField]
    public float SeasonsWorkingTo;

    /// <summary>
    /// Builds a new header on each access. First throws if a saved head or ability name has no
    /// match, and ToDictionary throws if two saved entries resolve to the same ability. Position,
    /// resources and assignments are not carried into the header.
    /// </summary>
    public StaffHeader AsHeader => new StaffHeader()
    {
        Energy = Energy,
        Name = Name,
        Female = Female,
        Surname = Surname,
        WageBase = WageBase,
        Head = GameManager.StaffHeads.First(item => item.name == Head),
        Abilities = 
            Abilities.ToDictionary(
                item => GameManager.StaffAbilities.First(item2 => item2.Name == item.Ability),
                item => item.Value),
        Id = Id,
        Colors = Colors,
        SeasonsWorkingTo = SeasonsWorkingTo
    };
}

[Serializable]
public class AbilitySaveModel
{
    public string Ability;

    public float Value;

    public AbilitySaveModel()
    {
    }

    public AbilitySaveModel(Ability ab, float value)
    {
        Ability = ab.Name;
        Value = value;
    }
}
