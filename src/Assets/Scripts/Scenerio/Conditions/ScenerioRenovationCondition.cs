/*
 * Counts buildings named Building that have reached RenovationStage RenovationState and are not
 * currently renovating, then compares that count with Amount. IsFullfiled, State, ToString and
 * GetProgress each repeat the same query, so they always show the same live count. The display
 * name and icon come from the first catalogue entry with that name.
 */
using System.Linq;
using Assets.Scripts;
using I2.Loc;
using UnityEngine;

/// <summary>
/// This condition makes sure the player has renovated the given building
/// </summary>
[CreateAssetMenu(menuName = "Scenerio/Conditions/RenovationBuilding")]
public class ScenerioRenovationCondition : ScenerioCondition
{
    public string Building;
    /// <summary>
    /// This is a float, but it is compared with an integer count, so 1.5 effectively needs 2
    /// buildings.
    /// </summary>
    public float Amount;
    public int RenovationState;

    public override bool IsFullfiled
    {
        get
        {

            // A building counts only after its renovation has finished. For example, with Amount
            // 2, one finished building and one still at work gives 1 >= 2, which is false.
            bool val = LogisticManager.Instance.Buildings.Where(item => item.Name == Building && item.RenovationStage >= RenovationState && !item.IsRenovating).Count() >= Amount;
            return val;
        }
    }

    public override string Target
    {
        get
        {
            // First throws if GameManager.Buildings has no entry named Building, which also
            // affects State and Image.
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioRenovateConditionTarget"), 
                GameManager.Buildings.First(item => item.Name == Building).DisplayName,
            Amount);
        }
    }

    public override string State
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioRenovateConditionState"), 
                GameManager.Buildings.First(item => item.Name == Building).DisplayName, 
                LogisticManager.Instance.Buildings.Where(item => item.Name == Building && item.RenovationStage >= RenovationState && !item.IsRenovating).Count());
        }
    }

    public override string ToString()
    {
        return $"{LogisticManager.Instance.Buildings.Where(item => item.Name == Building && item.RenovationStage >= RenovationState && !item.IsRenovating).Count()}/{Amount}";
    }

    public override Sprite Image
    {
        get
        {
            return GameManager.Buildings.First(item => item.Name == Building).GetIconSmall;
        }
    }

    public override float GetAmount
    {
        get
        {
            return Amount;
        }
    }

    public override float GetProgress
    {
        get
        {
            int i = LogisticManager.Instance.Buildings.Where(item => item.Name == Building && item.RenovationStage >= RenovationState && !item.IsRenovating).Count();      
            return i;
        }
    }
}
