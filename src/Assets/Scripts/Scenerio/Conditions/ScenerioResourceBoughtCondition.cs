/*
 * Measures how much of a resource has been bought since the baseline taken in Init, and succeeds
 * once that gain reaches Amount. The baseline is stored in AmountAtStart, so Init must run before
 * IsFullfiled or GetProgress give a meaningful result. Every member looks the resource up by name
 * through GameManager.GetResource.
 */
using System.Linq;
using Assets.Scripts;
using I2.Loc;
using UnityEngine;

/// <summary>
/// This condition makes sure the player has bought a requested amount of a given resource.
/// </summary>
[CreateAssetMenuAttribute(menuName = "Scenerio/Conditions/Resource bought")]
public class ScenerioResourceBoughtCondition : ScenerioCondition
{
    public string Resource;
    public float Amount;

    public override bool IsFullfiled
    {
        get
        {
            // For example, with a baseline of 20, a total bought of 35 and Amount 10, the gain is
            // 15 >= 10, so the goal is met.
            float amount = LogisticManager.Instance.GetBoughtAmount(GameManager.GetResource(Resource)) - AmountAtStart;
            return amount >= Amount;
        }
    }

    public override string Target
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioResourceBoughtConditionTarget"),
                GameManager.GetResource(Resource).LocalizedName,
                GameManager.GetResource(Resource).AmountWithMeasure(Amount, false));
        }
    }

    public override string State
    {
        get
        {
            // Unlike GetProgress, this shows the total amount bought, with no baseline subtracted.
            float amount = LogisticManager.Instance.GetBoughtAmount(GameManager.GetResource(Resource));
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioResourceBoughtConditionState"),
                GameManager.GetResource(Resource).LocalizedName,
                GameManager.GetResource(Resource).AmountWithMeasure(amount, false));
        }
    }

    public override string ToString()
    {
        // This string reads the current stock amount, not the bought amount.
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
            // Clamped at 0 so that a total below the baseline never shows negative progress.
            return Mathf.Max(0, LogisticManager.Instance.GetBoughtAmount(GameManager.GetResource(Resource)) - AmountAtStart);
        }
    }

    /// <summary>
    /// When an amount is already given we don't reset it
    /// </summary>
    /// <param name="value"></param>
    public override void Init(float value = -1)
    {
        // A negative value, including the default -1, means no saved baseline, so the current
        // total bought is taken. Init(20) keeps 20.
        AmountAtStart = value;
        if (value < 0)
        {
            AmountAtStart = LogisticManager.Instance.GetBoughtAmount(GameManager.GetResource(Resource));
        }
    }
}
