/*
 * Counts the user fields that are owned and succeeds once that count is above AmountAtStart, so at
 * least one more parcel has to be owned than at the baseline. The icon sprite is loaded from
 * Resources on first use and then kept in a static field shared by all instances.
 */
using Assets.Scripts;
using I2.Loc;
using UnityEngine;

/// <summary>
/// This condition makes sure the player had bought new land
/// </summary>
[CreateAssetMenu(menuName = "Scenerio/Conditions/NewLand")]
public class ScenerioNewLandCondition : ScenerioCondition
{
    public override bool IsFullfiled
    {
        get
        {
            int sum = 0;
            for (int i = 0; i < TerrainGrid.Instance.UserField.UserFields.Count; i++)
            {
                if (TerrainGrid.Instance.UserField.UserFields[i].Owned)
                {
                    sum++;
                }
            }
            // The comparison is strict: with AmountAtStart 3, owning 3 fields gives false and
            // owning 4 gives true.
            return sum > AmountAtStart;
        }
    }
    public override string Target
    {
        get
        {
            return LocalizationManager.GetTermTranslation("ScenerioNewLandConditionTarget");
        }
    }

    public override string State
    {
        get
        {
            return string.Empty;
        }
    }

    public override string ToString()
    {
        return LocalizationManager.GetTermTranslation("ScenerioNewLandConditionTarget");
    }

    /// <summary>
    /// Static, so it is loaded once for every instance of this condition.
    /// </summary>
    static Sprite icon;
    public override Sprite Image
    {
        get
        {
            if (icon == null)
            {
                // If no sprite named "BuyingLand" exists, icon stays null and the load is tried
                // again on the next call.
                icon = Resources.Load<Sprite>("BuyingLand");
            }
            return icon;
        }
    }
}
