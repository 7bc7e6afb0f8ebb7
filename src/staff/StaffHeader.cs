/*
 * Holds a staff member's generated identity, abilities and wage. Randomize builds a new one from
 * the Randomizer singleton and GameManager's ability and head lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Models;
using UnityEngine;

public class StaffHeader
{
    public bool Female { get; set; }
    public string Name { get; set; }
    public string Surname { get; set; }
    public Dictionary<Ability, float> Abilities { get; set; }
    public float Energy { get; set; }
    public Color[] Colors;
    public StaffHead Head { get; set; }
    public Guid? Id { get; set; }
    public float WageBase { get; set; }
    public float SeasonsWorkingTo { get; set; }

    public static StaffHeader Randomize(bool season = false)
    {
        StaffHeader header = new StaffHeader();
        header.Colors = UnitySingleton<Randomizer>.Instance.GetRandomColors(4);
        header.Female = (UnityEngine.Random.value >= .5f);
        header.Name = UnitySingleton<Randomizer>.Instance.GetRandomName(header.Female);
        header.Surname = UnitySingleton<Randomizer>.Instance.GetRandomSurname(header.Female);

        // Integer Range excludes its maximum, so this gives 1 or 2 draws; a repeated ability is
        // skipped, not redrawn.
        int abilitiesCount = UnityEngine.Random.Range(1, 3);
        header.Abilities = new Dictionary<Ability, float>();

        if (!season)
        {
            for (int i = 0; i < abilitiesCount; i++)
            {
                int abilityIndex = UnityEngine.Random.Range(0, GameManager.StaffAbilities.Count() - 1);
                var ability = GameManager.StaffAbilities[abilityIndex];
                if (header.Abilities.ContainsKey(ability))
                    continue;

                // Levels are multiples of 0.2: a draw of 0.53 gives round(2.65) = 3, so 0.6.
                header.Abilities.Add(ability, Mathf.Round(UnityEngine.Random.Range(0f, 1f) * 5) / 5f);
            }
        }
        else
        {
            // Season staff get only the ability named exactly "Seasons"; First throws if no such
            // ability exists.
            header.Abilities.Add(GameManager.StaffAbilities.First(item => item.Name == "Seasons"), Mathf.Round(UnityEngine.Random.Range(0f, 1f) * 5) / 5f);
        }

        if (header.Female)
        {
                header.Head = GameManager.StaffHeadsFemale[UnityEngine.Random.Range(0, GameManager.StaffHeadsFemale.Length)];
        }
        else
        {
                header.Head = GameManager.StaffHeadsMale[UnityEngine.Random.Range(0, GameManager.StaffHeadsMale.Length)];
        }

        header.WageBase = 400f + UnityEngine.Random.value * 100f;
        // Wage grows with the level sum times the ability count: levels 0.6 and 0.4 add (1.0 × 2)
        // × 100 × HRStaffFactor on top of the 400–500 base.
        header.WageBase += (header.Abilities.Values.Sum() * header.Abilities.Keys.Count) * 100f * TrainingFactor.HRStaffFactor;

        header.Energy = 1f;
        return header;
    }

    public bool IsSeasons
    {
        // Case-insensitive, unlike the exact match Randomize uses.
        get { return Abilities.Any(item => item.Key.Name.ToLower() == "seasons"); }
    }

    public string FullName
    {
        get { return Name + " " + Surname; }
    }

    /// <summary>
    /// Currently equals WageBase with no further adjustment.
    /// </summary>
    public float Wage
    {
        get
        {
            return WageBase;
        }
    }
}
