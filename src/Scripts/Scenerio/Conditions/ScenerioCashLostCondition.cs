/*
 * Scenario loss condition: it never counts as fulfilled, and it reports lost whenever the wallet's
 * cash falls below MinCash.
 */
using Assets.Scripts.Models;
using I2.Loc;
using UnityEngine;

[CreateAssetMenu(menuName = "Scenerio/Conditions/Cash lost")]
public class ScenerioCashLostCondition : ScenerioCondition
{
    public float MinCash;

    /// <summary>
    /// Always false, so this condition can never complete; its only outcome is IsLost.
    /// </summary>
    public override bool IsFullfiled => false;

    /// <summary>
    /// The test is strictly below. For example, with MinCash 100, cash of exactly 100 is not lost,
    /// but 99 is.
    /// </summary>
    public override bool IsLost => Wallet.Instance.Cash < MinCash;

    public override string Target
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioCashLostConditionTarget"),
                MinCash.ToString("#,0", GameManager.NumberFormatter));
        }
    }

    public override string State
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioCashLostConditionState"),
                Wallet.Instance.Cash.ToString("#,0", GameManager.NumberFormatter));
        }
    }

    public override string ToString()
    {
        // Only the current cash is shown, because there is no target to reach.
        return string.Format("{0}", Wallet.Instance.Cash.ToString("#,0", GameManager.NumberFormatter));
    }

    public override Sprite Image => GameManager.MoneyIcon;

    public override float GetAmount => MinCash;

    public override float GetProgress
    {
        get
        {
            return Wallet.Instance.Cash;
        }
    }
}
