/*
 * Tracks how much of a resource has been produced since the baseline taken in Init, and succeeds
 * once that gain reaches Amount. IsFullfiled and State both go through GetProgress, which clamps
 * at 0. Init keeps a given baseline, except on models older than version 2 when the resource is
 * one of the foliage resources.
 */
using System.Linq;
using Assets.Scripts;
using I2.Loc;
using UnityEngine;

/// <summary>
/// This condition makes sure the player has produced a requested amount of a given resource.
/// </summary>
[CreateAssetMenu(menuName = "Scenerio/Conditions/Resource produced")]
public class ScenerioResourceProductionCondition : ScenerioCondition
{
    public string Resource;
    public float Amount;

    public override bool IsFullfiled
    {
        get
        {
            // For example, a baseline of 100, a produced total of 180 and Amount 50 give progress
            // 80, so the goal is met.
            return GetProgress >= Amount;
        }
    }

    public override string Target
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioResourceProductionConditionTarget"), 
                GameManager.GetResource(Resource).LocalizedName,
                GameManager.GetResource(Resource).AmountWithMeasure(Amount, false));
        }
    }

    public override string State
    {
        get
        {
            float val = GetProgress;
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioResourceProductionConditionState"), 
                GameManager.GetResource(Resource).LocalizedName,
                GameManager.GetResource(Resource).AmountWithMeasure(val, false));
        }
    }

    public override string ToString()
    {
        // This string shows the current stock amount, not the produced gain.
        return $"{LogisticManager.Instance.GetResourceAmount(GameManager.GetResource(Resource), true)}/{Amount} {GameManager.GetResource(Resource).LocalizedUnit}";
    }

    public override Sprite Image
    {
        get
        {
            return GameManager.GetResource(Resource).Sprite;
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
            return Mathf.Max(0, LogisticManager.Instance.GetProducedAmount(GameManager.GetResource(Resource)) - AmountAtStart);
        }
    }

    /// <summary>
    /// When an amount is already given we don't reset it
    /// </summary>
    /// <param name="value"></param>
    public override void Init(float value = -1)
    {
        // This is set first and may be replaced just below.
        AmountAtStart = value;
        //Fix for old scenerios.
        if (LogisticManager.Instance.ModelVersion < 2 && GameManager.FoliageResources.Any(item => item.DisplayName == Resource))
        {
            // On a model older than version 2 with a foliage resource, a given baseline is
            // dropped: Init(50) then uses the current produced total instead of 50.
            value = -1;
        }
        if (value < 0)
        {
            AmountAtStart = LogisticManager.Instance.GetProducedAmount(GameManager.GetResource(Resource));
        }
    }
}
