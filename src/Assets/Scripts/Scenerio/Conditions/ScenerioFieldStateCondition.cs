/*
 * Decides whether some field has reached a configured FieldState, and reports that as a yes/no
 * goal with a progress of 0 or 1 out of 1. IsFullfiled first computes a general check over all
 * fields. ExactlyTheState can then replace that result, and the Watering, Spraying and Harvesting
 * states replace it again with their own flag-based tests. The Plant filter skips glasshouse
 * fields everywhere in IsFullfiled. ForceCondition acts only when ForceState is set, and it nudges
 * one field carrying Plant toward maturity.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using UnityEngine;
using I2.Loc;

/// <summary>
/// This condition makes sure a farmer for a given plant has reached a statet for a given field
/// </summary>
[CreateAssetMenu(menuName = "Scenerio/Conditions/FieldState")]
public class ScenerioFieldStateCondition : ScenerioCondition
{
    /// <summary>
    /// Field state to wait for
    /// </summary>
    public FieldState FieldState;
    /// <summary>
    /// If set a machine state will be used
    /// </summary>
    public bool WithMachine;
    /// <summary>
    /// If set only acceppt the exact state
    /// </summary>
    public bool ExactlyTheState;
    /// <summary>
    /// When false, ForceCondition does nothing beyond the base call.
    /// </summary>
    public bool ForceState;
    public string Plant;
    public string Resource;
    public override bool IsFullfiled
    {
        get
        {
            // Relies on the FieldState enum order, so a field further along also counts. The
            // machine test applies only when WithMachine is true, and an empty Plant accepts any
            // field.
            bool val = LogisticManager.Instance.Fields.Any(item => 
                item.State >= FieldState && (!WithMachine || item.DidLastProcessUsedMachine == WithMachine) 
                    && (string.IsNullOrEmpty(Plant) || (item.Resource != null && item.Resource.DisplayName == Plant && !item.IsGlassHouse)));
            // With an exact match requested, the ">=" result above is discarded and replaced by
            // one of the two checks below.
            if (ExactlyTheState)
            {
                if (string.IsNullOrEmpty(Resource))
                {
                    val = LogisticManager.Instance.Fields.Any(item =>
                    item.State == FieldState && (!WithMachine || item.DidLastProcessUsedMachine == WithMachine)
                    && (string.IsNullOrEmpty(Plant) || (item.Resource != null && item.Resource.DisplayName == Plant && !item.IsGlassHouse)));
                } else
                {
                    // When Resource is set, fields are ignored entirely. The result is true if any
                    // current logistic call is a SprayingCall whose chemical's DisplayName equals
                    // Resource.
                    val = LogisticManager.Instance.Calls.Where(c => c is SprayingCall).Cast<SprayingCall>().Any(sC => sC.ChemicalResource.DisplayName == Resource);
                }
            }
            // These three states overwrite val whatever was computed above, including the
            // ExactlyTheState and WithMachine results.
            if (FieldState == FieldState.Watering)
            {
                // A watering goal counts a field that is still in Growth and has its bWatered flag
                // set.
                var watered = LogisticManager.Instance.Fields.Where(item => item.State == FieldState.Growth && item.bWatered);
                if (!string.IsNullOrEmpty(Plant))
                {
                    watered = watered.Where(item => item.Resource != null && item.Resource.DisplayName == Plant && !item.IsGlassHouse);
                }
                val = watered.Any();
            } else if (FieldState == FieldState.Spraying)
            {
                // Same pattern as watering, but it reads bSprayed.
                var watered = LogisticManager.Instance.Fields.Where(item => item.State == FieldState.Growth && item.bSprayed);
                if (!string.IsNullOrEmpty(Plant))
                {
                    watered = watered.Where(item => item.Resource != null && item.Resource.DisplayName == Plant && !item.IsGlassHouse);
                }
                val = watered.Any();
            } else if (FieldState == FieldState.Harvesting)
            {
                // Any field with bHarvested set counts, whatever its State.
                var watered = LogisticManager.Instance.Fields.Where(item => item.bHarvested);
                if (!string.IsNullOrEmpty(Plant))
                {
                    // Here Plant is compared with the name of the plant's product rather than the
                    // field resource's own name.
                    watered = watered.Where(item => item.Resource != null && item.Resource.Plant.Product.DisplayName == Plant && !item.IsGlassHouse);
                }
                val = watered.Any();
            }
            return val;
        }
    }

    /// <summary>
    /// Builds the term key from "ScenerioFieldStateConditionTarget" plus the enum name, for example
    /// "...TargetWatering". If both Plant and Resource are set, only Plant is filled into the text.
    /// </summary>
    public override string Target
    {
        get
        {
            if (!string.IsNullOrEmpty(Plant))
            {
                return string.Format(LocalizationManager.GetTermTranslation("ScenerioFieldStateConditionTarget" + FieldState.ToString()),
                    LocalizationManager.GetTermTranslation(Plant));
            } else if (!string.IsNullOrEmpty(Resource))
            {
                return string.Format(LocalizationManager.GetTermTranslation("ScenerioFieldStateConditionTarget" + FieldState.ToString()),
                    LocalizationManager.GetTermTranslation(Resource));
            }
            return LocalizationManager.GetTermTranslation("ScenerioFieldStateConditionTarget" + FieldState.ToString());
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
            return GameManager.FieldIcon;
        }
    }

    /// <summary>
    /// Any field carrying Plant with Growth of at least 1 leaves things as they are. Otherwise the
    /// first field carrying Plant is set to fruiting development, and with no such field nothing
    /// changes. Unlike IsFullfiled, this matching does not exclude glasshouse fields.
    /// </summary>
    public override void ForceCondition()
    {
        base.ForceCondition();
        if (!ForceState)
        {
            return;
        }
        //We search for a plant that is mature
        List<Field> list = LogisticManager.Instance.Fields.Where(item => item.Growth >= 1 && item.Resource != null && item.Resource.DisplayName == Plant).ToList();
        if (list != null && list.Count > 0)
        {
            return;
        }
        //we look for a plant so that we can wait for it to grow
        list = LogisticManager.Instance.Fields.Where(item => item.Resource != null && item.Resource.DisplayName == Plant).ToList();
        if (list != null && list.Count > 0)
        {
            list.FirstOrDefault().SetFruitingDevelopment();
        }
    }

    public override float GetAmount
    {
        get
        {
            return 1;
        }
    }

    public override float GetProgress
    {
        get
        {
            // Pairs with GetAmount returning 1, so progress jumps from 0 to 1 with no steps in
            // between.
            return IsFullfiled ? 1 : 0;
        }
    }
}
