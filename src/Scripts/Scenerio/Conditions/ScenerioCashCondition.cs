/*
 * Scenario goal met while the wallet holds at least Cash. It reads Wallet.Instance live, and the
 * texts format amounts with thousands grouping through GameManager.NumberFormatter.
 */
using Assets.Scripts.Models;
using I2.Loc;
using UnityEngine;

[CreateAssetMenu(menuName = "Scenerio/Conditions/Cash")]
public class ScenerioCashCondition : ScenerioCondition
{
    public float Cash;

    /// <summary>
    /// FulfillOnce keeps its default of true, so once SetWasFullfiled has run, a later drop in cash
    /// does not undo Fullfiled.
    /// </summary>
    public override bool IsFullfiled => Wallet.Instance.Cash >= Cash;

    public override string Target
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioCashConditionTarget"),
                Cash.ToString("#,0", GameManager.NumberFormatter));
        }
    }

    public override string State
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioCashConditionState"),
                Wallet.Instance.Cash.ToString("#,0", GameManager.NumberFormatter));
        }
    }

    public override string ToString()
    {
        return string.Format("{0}/{1}", Wallet.Instance.Cash.ToString("#,0", GameManager.NumberFormatter),
            Cash.ToString("#,0", GameManager.NumberFormatter));
    }

    public override Sprite Image => GameManager.MoneyIcon;

    public override float GetAmount => Cash;

    public override float GetProgress => Wallet.Instance.Cash;
}
