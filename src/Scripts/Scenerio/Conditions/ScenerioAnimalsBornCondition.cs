/*
 * Scenario goal that is met once enough animals have been born since the condition started,
 * counting one kind, or any kind when Animal is empty. Init stores a baseline born count in
 * AmountAtStart, and progress is the live born count minus that baseline. When ForceStep is set,
 * ForceCondition pushes an animal building into breeding so the goal can be reached. The text
 * properties fill localized templates with the animal's localized name and the counts.
 */
using System.Linq;
using Assets.Scripts.Models;
using I2.Loc;
using UnityEngine;

[CreateAssetMenu(menuName = "Scenerio/Conditions/Animals born")]
public class ScenerioAnimalsBornCondition : ScenerioCondition
{
    public string Animal;
    public float Amount;
    public bool ForceStep;

    /// <summary>
    /// Clamped at 0, so a baseline above the live count never shows as negative. For example, 12
    /// born now with 9 at start gives 3.
    /// </summary>
    private float _currentAmount =>
        Mathf.Max(0, LogisticManager.Instance.GetBornCount(Animal) - AmountAtStart);

    public override bool IsFullfiled => _currentAmount >= Amount;

    public override string Target
    {
        get
        {
            // With an empty Animal the name slot is filled with an empty string. A non-empty name
            // that is missing from GameManager.Animals makes First throw.
            if (string.IsNullOrEmpty(Animal))
            {
                return string.Format(LocalizationManager.GetTermTranslation("ScenerioAnimalsBornConditionTarget"),
                    string.Empty, Amount);
            }

            return string.Format(LocalizationManager.GetTermTranslation("ScenerioAnimalsBornConditionTarget"),
                GameManager.Animals.First(item => item.Name == Animal).LocalizedName, Amount);
        }
    }

    public override string State
    {
        get
        {
            if (string.IsNullOrEmpty(Animal))
            {
                return string.Format(LocalizationManager.GetTermTranslation("ScenerioAnimalsBornConditionState"),
                    string.Empty, Mathf.FloorToInt(_currentAmount));
            }

            return string.Format(LocalizationManager.GetTermTranslation("ScenerioAnimalsBornConditionState"),
                GameManager.Animals.First(item => item.Name == Animal).LocalizedName, Mathf.FloorToInt(_currentAmount));
        }
    }

    public override string ToString()
    {
        return string.Format("{0}/{1}", _currentAmount, Amount);
    }

    public override Sprite Image => string.IsNullOrEmpty(Animal)
        ? null
        : GameManager.Animals.First(item => item.Name == Animal).Sprite;


    public override float GetAmount => Amount;

    public override float GetProgress
    {
        get
        {
            return _currentAmount;
        }
    }

    public override void ForceCondition()
    {
        base.ForceCondition();
        // The base call always runs, but nothing is forced unless ForceStep is set.
        if (!ForceStep)
        {
            return;
        }

        if (string.IsNullOrEmpty(Animal))
        {
            var temp = LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>()
                .Where(item => item.PossibleReproducedAnimalsCount >= 1)
                .ToList();
            // If some building can already reproduce at least one animal, breeding will happen
            // without help, so nothing is changed.
            if (temp != null && temp.Count > 0)
            {
                return;
            }

            temp = LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>().ToList();
            if (temp != null && temp.Count > 0)
            {
                // Otherwise the first animal building found, if there is one, gets SetLove(true).
                temp.FirstOrDefault().SetLove(true);
            }
        }
        else
        {
            // The same two steps, limited to buildings whose first assigned animal has the wanted
            // name.
            var temp = LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>()
                .Where(item => item.AssignedAnimals != null && item.AssignedAnimals.Count > 0
                      && item.AssignedAnimals.FirstOrDefault().Name == Animal && item.PossibleReproducedAnimalsCount >=
                      1).ToList();
            if (temp != null && temp.Count > 0)
            {
                return;
            }

            temp = LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>()
                .Where(item => item.AssignedAnimals != null && item.AssignedAnimals.Count > 0
                                                            && item.AssignedAnimals.FirstOrDefault().Name == Animal)
                .ToList();
            if (temp != null && temp.Count > 0)
            {
                temp.FirstOrDefault().SetLove(true);
            }
        }
    }

    public override void Init(float value = -1)
    {
        // A non-negative value is a saved baseline. The default -1 means the condition starts now,
        // so the live born count is taken. base.Init is not called here, so the fulfilled latch is
        // left unchanged.
        AmountAtStart = value;
        if (value < 0)
        {
            AmountAtStart = LogisticManager.Instance.GetBornCount(Animal);
        }
    }
}
