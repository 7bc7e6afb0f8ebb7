/*
 * Succeeds once any owned machine's Name exactly equals Machine. The text and icon are fixed apart
 * from the machine's localized name.
 */
using System.Linq;
using Assets.Scripts;
using I2.Loc;
using UnityEngine;

/// <summary>
/// This condition makes sure the player has bought a given machine
/// </summary>
[CreateAssetMenu(menuName = "Scenerio/Conditions/Machine bought")]
public class ScenerioMachineBoughtCondition : ScenerioCondition
{
    public string Machine;

    public override bool IsFullfiled
    {
        get
        {
            // The match is exact and case-sensitive, and an empty list of machines gives false.
            return LogisticManager.Instance.Machines.Any(item => item.Name == Machine);
        }
    }

    public override string Target
    {
        get
        {
            // The machine name is looked up under the term key "MACHINE." plus Machine.
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioMachineBoughtConditionTarget"), LocalizationManager.GetTermTranslation("MACHINE." + Machine));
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
        return string.Empty;
    }

    public override Sprite Image
    {
        get
        {
            return GameManager.MachineIcon; 
        }
    }
}
