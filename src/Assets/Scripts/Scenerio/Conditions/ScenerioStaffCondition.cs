using System.Linq;
using Assets.Scripts;
using I2.Loc;
using UnityEngine;

/// <summary>
/// This condition makes sure the player has the given amount of staff member.
/// It includes the temporary staff
/// </summary>
[CreateAssetMenu(menuName = "Scenerio/Conditions/Staff")]
public class ScenerioStaffCondition : ScenerioCondition
{
    /// <summary>
    /// If all staff used for the seasons needs to be counted.
    /// </summary>
    public bool staffSeasons;
    /// <summary>
    /// Amount of staff required.
    /// </summary>
    public float Amount;
    public override bool IsFullfiled
    {
        get
        {
            // The conditional operator binds last, so the whole test (not external and
            // staffSeasons) picks the branch. IsSeason is checked only for non-external staff when
            // staffSeasons is set.
            return LogisticManager.Instance.Staff.Count(item => !item.ExternalStaff && staffSeasons ? item.IsSeason : item) >= Amount;
        }
    }

    public override string Target
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioStaffConditionTarget"), Amount);
        }
    }

    public override string State
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioStaffConditionState"), LogisticManager.Instance.Staff.Count(item => !item.ExternalStaff && staffSeasons ? item.IsSeason : item));
        }
    }

    public override string ToString()
    {
        // Counts every staff entry without the filter used by IsFullfiled.
        return $"{LogisticManager.Instance.Staff.Count}/{Amount}";
    }

    public override Sprite Image
    {
        get
        {
            return GameManager.StaffIcon;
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
            // Uses the same filter as IsFullfiled so progress and fulfilment agree.
            int val = LogisticManager.Instance.Staff.Count(item => !item.ExternalStaff && staffSeasons ? item.IsSeason : item);
            return val;
        }
    }
}
