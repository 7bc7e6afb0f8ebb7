/*
 * Scenario goal counting fields of at least Area square metres, shown in hectares. Calling code
 * feeds each field's area to SetIfFullFiled and calls ResetCondition before a recount. The result
 * is latched in _isFullfiled rather than read live, and ToString shows the total field count
 * instead of CurrentAmount.
 */
using System.Linq;
using Assets.Scripts.Models;
using I2.Loc;
using UnityEngine;

[CreateAssetMenu(menuName = "Scenerio/Conditions/Field")]
public class ScenerioFieldCondition : ScenerioCondition
{
    public float Area;
    public int Amount;
    public int CurrentAmount;
    bool _isFullfiled;

    public ScenerioFieldCondition()
    { }

    /// <summary>
    /// Only areas at or above Area count. For example, with Amount 2 and Area 5000, it takes two
    /// calls with 5000 or more to meet the goal.
    /// </summary>
    public void SetIfFullFiled(float _Area)
    {
        if (_Area >= Area)
        {
            CurrentAmount++;
            if (CurrentAmount >= Amount)
            {
                _isFullfiled = true;
            }
        }
    }

    /// <summary>
    /// Area in hectares, rounded to three decimals; for example, 25000 becomes 2.5.
    /// </summary>
    public float InHa => (float)System.Math.Round(Area / 10000, 3);

    public void ResetCondition()
    {
        CurrentAmount = 0;
        _isFullfiled = false;
    }

    public override bool IsFullfiled => _isFullfiled;

    public override string Target
    {
        get { return string.Format(LocalizationManager.GetTermTranslation("ScenerioFieldConditionTarget"), GetAmount, InHa.ToString()); }
    }

    public override string State
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioFieldConditionState"),
                GetProgress, InHa.ToString());
        }
    }

    public override string ToString()
    {
        return string.Format("{0}/{1}", LogisticManager.Instance.Fields.Count, GetAmount);
    }

    public override Sprite Image => GameManager.FieldIcon;

    public override float GetAmount => Amount;

    public override float GetProgress => CurrentAmount;
}
