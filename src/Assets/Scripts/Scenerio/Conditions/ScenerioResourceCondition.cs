/*
 * Checks the stock of a named resource against Amount, and reports progress as the gain over the
 * baseline set in Init. IsFullfiled and ToString use the whole stock, while State and GetProgress
 * show the stock minus AmountAtStart, clamped at 0.
 */
using System.Linq;
using Assets.Scripts;
using I2.Loc;
using UnityEngine;

/// <summary>
/// This condition makes sure we have the given amount of a resource on the stock
/// </summary>
[CreateAssetMenu(menuName = "Scenerio/Conditions/Resource")]
public class ScenerioResourceCondition : ScenerioCondition
{
    public string Resource;
    public float Amount;
    public override bool IsFullfiled
    {
        get
        {
            // This compares the whole stock with Amount and does not subtract AmountAtStart, so a
            // stock already large enough at Init counts at once.
            return LogisticManager.Instance.GetResourceAmount(GameManager.GetResource(Resource), true) >= Amount;
        }
    }

    public override string Target
    {
        get
        {
            string target = GameManager.GetResource(Resource).LocalizedName;
            string amount = GameManager.GetResource(Resource).AmountWithMeasure(Amount, false);
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioResourceConditionTarget"),
                target, 
                amount);
        }
    }

    public override string State
    {
        get
        {
            // Shows the gain since Init rather than the stock level.
            float val = GetProgress;
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioResourceConditionState"), 
                GameManager.GetResource(Resource).LocalizedName,
                GameManager.GetResource(Resource).AmountWithMeasure(val, false));
        }
    }

    public override string ToString()
    {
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
            // For example, a baseline of 30 with a stock of 25 gives Max(0, -5) = 0.
            return Mathf.Max(0, LogisticManager.Instance.GetResourceAmount(GameManager.GetResource(Resource), true) - AmountAtStart);
        }
    }

    public override void Init(float value = -1)
    {
        AmountAtStart = value;
        // A negative value means no saved baseline, so the current stock becomes the baseline.
        if (value < 0)
        {
            AmountAtStart = LogisticManager.Instance.GetResourceAmount(GameManager.GetResource(Resource), true);
        }
    }
}
