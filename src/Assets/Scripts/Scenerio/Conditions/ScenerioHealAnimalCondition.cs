using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using I2.Loc;
using UnityEngine;

/// <summary>
/// This condition makes sure the player has healed an animal
/// </summary>
[CreateAssetMenu(menuName = "Scenerio/Conditions/Heal animals")]
public class ScenerioHealAnimalCondition : ScenerioCondition
{
    /// <summary>
    /// Not derived from game state: it stays false until Fullfill is called, and this class never
    /// sets it back.
    /// </summary>
    bool _isFullfiled = false;
    public bool ForceStep = false;
    public override bool IsFullfiled
    {
        get
        {
            return _isFullfiled;
        }
    }

    /// <summary>
    /// Latches the condition as fulfilled; repeated calls have no further effect.
    /// </summary>
    public void Fullfill()
    {
        _isFullfiled = true;
    }

    public override string Target
    {
        get
        {
            return string.Format(LocalizationManager.GetTermTranslation("ScenerioHealAnimalConditionTarget"));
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
            return GameManager.VetIcon;
        }
    }

    public override void ForceCondition()
    {
        base.ForceCondition();
        if (!ForceStep)
        {
            return;
        }
        //We search for a sick animal so that the player can cure it
        List<AnimalsBuilding> list = LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>().Where(item => item.IsSick).ToList();
        // An animal is already sick, so the player has something to cure and no new sickness is
        // added.
        if (list != null && list.Count > 0)
        {
            return;
        }
        //we look for an animal and set it sick
        list = LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>().ToList();
        if (list != null && list.Count > 0)
        {
            // Only the first animal building is made sick. With no animal buildings, nothing
            // happens.
            list.FirstOrDefault().SetSick();
        }
    }
}
