/*
 * Counts glasshouse buildings whose field has been planted, optionally only with the given Plant,
 * and compares that count with Amount. The Val property does the count, and IsFullfiled, State,
 * ToString and GetProgress all read it fresh on each call.
 */
using System.Linq;
using Assets.Scripts;
using UnityEngine;
using I2.Loc;

/// <summary>
/// This condition makes sure the player has filled a given amount of glasshouses.
/// </summary>
[CreateAssetMenu(menuName = "Scenerio/Conditions/GlasshouseState")]
public class ScenerioGlasshouseStateCondition : ScenerioCondition
{
    /// <summary>
    /// Amount of glasshouses we need to fill
    /// </summary>
    public int Amount = 1;

    /// <summary>
    /// An empty value accepts any planted crop, and a set value also selects the localized target
    /// text that names the plant.
    /// </summary>
    public string Plant;

    public override bool IsFullfiled
    {
        get
        {
            // For example, Amount 2 with three planted glasshouses gives 3 >= 2, so the goal is
            // met.
            return Val >= Amount;
        }
    }

    public override string Target
    {
        get
        {
            if (!string.IsNullOrEmpty(Plant))
            {
                return string.Format(LocalizationManager.GetTermTranslation("ScenerioGlasshouseWithPlantConditionTarget"), LocalizationManager.GetTermTranslation(Plant), Amount);
            }
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioGlasshouseConditionTarget"), Amount);
        }
    }

    public override string State
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioGlasshouseConditionState"), Val);
        }
    }

    private int Val
    {
        get
        {
            // A field counts from Planted onward in the FieldState order, so later states still
            // count.
            return LogisticManager.Instance.GetAllBuildings<GlasshouseBuilding>().Count(item => item._field.State >= FieldState.Planted && (string.IsNullOrEmpty(Plant) 
            || (item._field.Resource != null && item._field.Resource.DisplayName == Plant)));
        }
    }

    public override string ToString()
    {
        return $"{Val}/{Amount}";
    }

    public override Sprite Image
    {
        get
        {
            // First throws if no catalogue building is named "Glasshouse".
            return GameManager.Buildings.First(item => item.Name == "Glasshouse").GetIconSmall;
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
            return Val;
        }
    }
}
