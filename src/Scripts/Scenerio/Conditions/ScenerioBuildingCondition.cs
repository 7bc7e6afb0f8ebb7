/*
 * Scenario goal that counts placed buildings whose Name equals Building and compares the count
 * with Amount. FulfillOnce is false, so the base class never latches this goal and it is judged
 * live on every check.
 */
using System.Linq;
using Assets.Scripts.Models;
using I2.Loc;
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "Scenerio/Conditions/Building")]
public class ScenerioBuildingCondition : ScenerioCondition
{
    public string Building;
    public float Amount;

    public override bool FulfillOnce => false;

    /// <summary>
    /// A goal for OwnersBuilding2 is also met by enough OwnersBuilding3 on their own, but the two
    /// counts are not added. For example, with Amount 2, one of each does not meet it.
    /// </summary>
    public override bool IsFullfiled =>
        LogisticManager.Instance.Buildings.Where(item => item.Name == this.Building).Count() >= Amount ||
        (this.Building == "OwnersBuilding2" && LogisticManager.Instance.Buildings.Where(item => item.Name == "OwnersBuilding3").Count() >= Amount);

    public override string Target
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioBuildingConditionTarget"),
                GameManager.Buildings.First(item => item.Name == this.Building).DisplayName, Amount);
        }
    }

    public override string State
    {
        get
        {
            // State, ToString and GetProgress count only the exact name, so they can show 0 while
            // IsFullfiled is true through OwnersBuilding3.
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioBuildingConditionState"),
                GameManager.Buildings.First(item => item.Name == this.Building).DisplayName,
                LogisticManager.Instance.Buildings.Where(item => item.Name == this.Building).Count());
        }
    }

    public override string ToString()
    {
        return string.Format("{0}/{1}", LogisticManager.Instance.Buildings.Where(item => item.Name == this.Building).Count(), Amount);
    }

    public override Sprite Image => GameManager.Buildings.First(item => item.Name == this.Building).GetIconSmall;

    public override float GetAmount => Amount;

    public override float GetProgress
    {
        get
        {
            return LogisticManager.Instance.Buildings.Where(item => item.Name == this.Building).Count();
        }
    }
}
