/*
 * Adds up the staff assigned to every building named Building and compares the total with Amount.
 * IsFullfiled, State and GetProgress each compute the same sum on their own, so they stay
 * consistent with one another. The labels use the localized term "BUILDING." plus Building.
 */
using System.Linq;
using Assets.Scripts;
using UnityEngine;
using I2.Loc;

/// <summary>
/// This condition makes sure the player has the given amount of staff assigned to a running building.
/// </summary>
[CreateAssetMenu(menuName = "Scenerio/Conditions/Staff assigned")]
public class ScenerioStaffAssignedCondition : ScenerioCondition
{
    /// <summary>
    /// Amount of staff we need.
    /// </summary>
    public float Amount;
    /// <summary>
    /// The target building.
    /// </summary>
    public string Building;

    public override bool IsFullfiled
    {
        get
        {
            // The filter matches the name exactly, and no matching buildings gives a sum of 0.
            var list = LogisticManager.Instance.Buildings.Where(item => item.Name == Building);
            if (list == null)
            {
                return false;
            }
            // Staff counts are summed across every building with this name. For example, two
            // buildings with 2 and 1 staff meet Amount 3.
            return list.Sum(item => item.AssignedStaff.Count) >= Amount;
        }
    }

    public override string Target
    {
        get
        {
            // Amount is the first format argument and the building name the second.
            var target = string.Format(LocalizationManager.GetTermTranslation("ScenerioStaffAssignedConditionTarget"), 
            Amount, 
            LocalizationManager.GetTermTranslation("BUILDING." + Building));
            return target;
        }
    }

    public override string State
    {
        get
        {
            // Stays 0 when no building matches, so the text still shows a count.
            float val = 0;
            var list = LogisticManager.Instance.Buildings.Where(item => item.Name == Building);
            if (list != null)
            {
                val = list.Sum(item => item.AssignedStaff.Count);
            }
            var state = string.Format(LocalizationManager.GetTermTranslation("ScenerioStaffAssignedConditionState"), 
            val, 
            LocalizationManager.GetTermTranslation("BUILDING." + Building));
            return state;
        }
    }

    public override string ToString()
    {
        return string.Empty;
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
            var list = LogisticManager.Instance.Buildings.Where(item => item.Name == Building);
            if (list == null)
            {
                return 0;
            }
            int sum = list.Sum(item => item.AssignedStaff.Count);
            return sum;
        }
    }
}
