/*
 * Scenario goal comparing the number of animals of the named kind currently assigned across all
 * animal buildings with Amount. Each property recomputes the same sum from LogisticManager's
 * building list on every access, so the count is always live and no baseline is kept.
 */
using System.Linq;
using Assets.Scripts.Models;
using I2.Loc;
using UnityEngine;

[CreateAssetMenu(menuName = "Scenerio/Conditions/Animals")]
public class ScenerioAnimalsCondition : ScenerioCondition
{
    public string Animal;
    public float Amount;

    public override bool IsFullfiled
    {
        get
        {
            // Keeps only AnimalsBuilding entries whose CurrentAnimalPrefab has the wanted name,
            // then adds up their assigned animals. For example, two barns holding 4 and 3 give 7,
            // which meets any Amount of 7 or less.
            var current = LogisticManager.Instance.Buildings.Where(item => item is AnimalsBuilding).Cast<AnimalsBuilding>()
                .Where(item => item.CurrentAnimalPrefab.Name == Animal).Sum(item => item.AssignedAnimals.Count);
            return current >= Amount;
        }
    }

    public override string Target
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioAnimalsConditionTarget"),
                 GameManager.Animals.First(item => item.Name == Animal).LocalizedName, Amount);
        }
    }

    public override string State
    {
        get
        {
            var current = LogisticManager.Instance.Buildings.Where(item => item is AnimalsBuilding).Cast<AnimalsBuilding>()
                .Where(item => item.CurrentAnimalPrefab.Name == Animal).Sum(item => item.AssignedAnimals.Count);
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioAnimalsConditionState"),
                 GameManager.Animals.First(item => item.Name == Animal).LocalizedName, current);
        }
    }

    public override string ToString()
    {
        var current = LogisticManager.Instance.Buildings.Where(item => item is AnimalsBuilding).Cast<AnimalsBuilding>()
            .Where(item => item.CurrentAnimalPrefab.Name == Animal).Sum(item => item.AssignedAnimals.Count);
        return string.Format("{0}/{1}", current, Amount);
    }

    /// <summary>
    /// First throws if Animal does not match an entry in GameManager.Animals.
    /// </summary>
    public override Sprite Image => GameManager.Animals.First(item => item.Name == Animal).Sprite;

    public override float GetAmount => Amount;

    public override float GetProgress
    {
        get
        {
            var current = LogisticManager.Instance.Buildings.Where(item => item is AnimalsBuilding).Cast<AnimalsBuilding>()
                .Where(item => item.CurrentAnimalPrefab.Name == Animal).Sum(item => item.AssignedAnimals.Count);
            return current;
        }
    }
}
