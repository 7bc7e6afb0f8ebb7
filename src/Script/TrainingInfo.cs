/*
 * Describes one purchasable training and applies its reward. Train pays the price and starts the
 * timer. Setting Trained to true writes one fixed bonus into the static TrainingFactor settings
 * through Benefit. Visibility depends on a parent training having been taken, and only one
 * training can run at a time, as held by TrainingsManager.Current. Display names come from
 * localization keys built from the Id.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

[System.Serializable]
public class TrainingInfo
{
    public int Id;
    public bool IsAvailable { get; set; }


    bool trained;

    /// <summary>
    /// Setting this always sets the achievement keyed "achievement22", whatever the value. It sets
    /// "achievement6" once every training in the manager reports Trained. The bonus applies only
    /// when the new value is true.
    /// </summary>
    public bool Trained
    {
        get { return trained; }
        set
        {
            trained = value;
            SteamHelper.AchievementSet("achievement22");
            if (TrainingsManager.Instance.Trainings.All((item) => item.Trained))
            {
                SteamHelper.AchievementSet("achievement6");
            }
            if (trained)
                Benefit();
        }
    }


    /// <summary>
    /// Maps each Id to one fixed value in TrainingFactor. Tiers of the same bonus overwrite each
    /// other rather than stacking, so the last call wins. For example, calling Benefit for Id 6 and
    /// then for Id 4 leaves ProductsAndCropsPriceFactor at 1.1, not 1.3. Ids 31 and 46–49, and any
    /// Id not listed, change nothing.
    /// </summary>
    public void Benefit()
    {
        switch (Id)
        {
            case 1:
                TrainingFactor.StaffSrengthFactor = 0.9f;
                break;
            case 2:
                TrainingFactor.StaffSrengthFactor = 0.8f;
                break;
            case 3:
                TrainingFactor.StaffSrengthFactor = 0.7f;
                break;
            case 4:
                TrainingFactor.ProductsAndCropsPriceFactor = 1.1f;
                break;
            case 5:
                TrainingFactor.ProductsAndCropsPriceFactor = 1.2f;
                break;
            case 6:
                TrainingFactor.ProductsAndCropsPriceFactor = 1.3f;
                break;
            case 7:
                TrainingFactor.GrantChanceFactor = 0.95f;
                break;
            case 8:
                TrainingFactor.ReduceBillFactor = 0.93f;
                break;
            case 9:
                TrainingFactor.ReduceBillFactor = 0.88f;
                break;
            case 10:
                TrainingFactor.ReduceBillFactor = 0.8f;
                break;
            case 11:
                TrainingFactor.MachineSpoilageFactor = 0.9f;
                break;
            case 12:
                TrainingFactor.MachineSpoilageFactor = 0.85f;
                break;
            case 13:
                TrainingFactor.MachineSpoilageFactor = 0.8f;
                break;
            case 14:
                TrainingFactor.NegotiatingTechniquesFactor = 0.9f;
                break;
            case 15:
                TrainingFactor.NegotiatingTechniquesFactor = 0.8f;
                break;
            case 16:
                TrainingFactor.NegotiatingTechniquesFactor = 0.7f;
                break;
            case 17:
                TrainingFactor.ProductionManagmentFactor = 1.1f;
                break;
            case 18:
                TrainingFactor.ProductionManagmentFactor = 1.15f;
                break;
            case 19:
                TrainingFactor.ProductionManagmentFactor = 1.2f;
                break;
            case 20:
                TrainingFactor.HRStaffFactor = 0.95f;
                break;
            case 21:
                TrainingFactor.HRStaffFactor = 0.9f;
                break;
            case 22:
                TrainingFactor.HRStaffFactor = 0.8f;
                break;
            case 23:
                TrainingFactor.FruitCollectionFactor = 1.1f;
                break;
            case 24:
                TrainingFactor.HoneyCollectionFactor = 1.1f;
                break;
            case 25:
                TrainingFactor.CattleReproduceFactor = 1.1f;
                break;
            case 26:
                TrainingFactor.PoultryReproduceFactor = 1.1f;
                break;
            case 27:
                TrainingFactor.RabbitsReproduceFactor = 1.1f;
                break;
            case 28:
                // Ids 28 and 29 set a level number, 1 or 2, rather than a multiplier.
                TrainingFactor.LoansLevelAcces = 1f;
                break;
            case 29:
                TrainingFactor.LoansLevelAcces = 2f;
                break;
            case 30:
                TrainingFactor.ReduceLoansFactor = 0.96f;
                break;
            case 31:
                break;
            case 32:
                TrainingFactor.StorageCapacityFactor = 1.1f;
                // Storage trainings also push the new factor to warehouses that already exist,
                // through UpdateWarehouseCapacity.
                UpdateWarehouseCapacity();
                break;
            case 33:
                TrainingFactor.StorageCapacityFactor = 1.2f;
                UpdateWarehouseCapacity();
                break;
            case 34:
                TrainingFactor.StorageCapacityFactor = 1.3f;
                UpdateWarehouseCapacity();
                break;
            case 35:
                // The only reward stored as a flag instead of a number.
                TrainingFactor.LogisticManagment = true;
                break;
            case 36:
                TrainingFactor.PermanentStaffRecoveryFactor = 1.15f;
                break;
            case 37:
                TrainingFactor.SeasonalStaffRecoveryFactor = 1.15f;
                break;
            case 38:
                TrainingFactor.FieldWeedinessFactor = 0.9f;
                break;
            case 39:
                TrainingFactor.FieldInsectsFactor = 0.9f;
                break;
            case 40:
                TrainingFactor.FieldFungsFactor = 0.9f;
                break;
            case 41:
                TrainingFactor.AnimalsSicknessFactor = 0.9f;
                break;
            case 42:
                TrainingFactor.NegotiationMachineFactor = 0.9f;
                break;
            case 43:
                TrainingFactor.EffectiveMarketingTechniquesFactor = 1.05f;
                break;
            case 44:
                TrainingFactor.EffectiveMarketingTechniquesFactor = 1.07f;
                break;
            case 45:
                TrainingFactor.EffectiveMarketingTechniquesFactor = 1.1f;
                break;
            case 46:
                break;
            case 47:
                break;
            case 48:
                break;
            case 49:
                break;
            case 50:
                TrainingFactor.LandManagmentFactory = 0.9f;
                break;
            case 51:
                TrainingFactor.ReduceBillBaseFactor = 0.98f;
                break;
            case 52:
                TrainingFactor.MachineStrengthFactor = 0.9f;
                break;
            case 53:
                TrainingFactor.StaffBaseStrengthFactor = 0.9f;
                break;
            case 54:
                TrainingFactor.HarvestingFactor = 1.1f;
                break;
            case 55:
                TrainingFactor.FarmersBreedingFactor = 1.1f;
                break;
        }
    }

    public void UpdateWarehouseCapacity()
    {
        // Collects every warehouse the LogisticManager reports and asks each one to update its
        // capacity. The storage cases of Benefit call it right after changing
        // StorageCapacityFactor.
        List<WarehouseBuilding> warehouseBuildings = LogisticManager.Instance.GetAllBuildings<WarehouseBuilding>().Cast<WarehouseBuilding>().ToList();
        foreach (WarehouseBuilding warehouseBuilding in warehouseBuildings)
        {
            warehouseBuilding.UpdateCapacity();
        }
    }

    /// <summary>
    /// Id of the prerequisite training. Zero means there is no prerequisite.
    /// </summary>
    public int Parent;
    public bool IsVisible
    {
        get
        {
            // Example: with IsAvailable true and Parent 12, the training shows only once
            // HasTraining(12) is true. With Parent 0, availability alone decides.
            return IsAvailable && (Parent == 0 || TrainingsManager.Instance.HasTraining(Parent));
        }
    }
    public bool CanTrained
    {
        get
        {
            // Requires enough cash and no training already in progress.
            return GameManager.Wallet.Cash >= Price && TrainingsManager.Instance.Current == null;
        }
    }

    public float Price;
    public float TimeInDays;

    public void Train()
    {
        // The title localization key doubles as the payment label.
        GameManager.Wallet.Pay("TRAININGS." + Id.ToString() + ".Title", Price, 1);
        // Setting a tiny positive time makes IsCurrent true at once, before any progress has
        // accumulated.
        Time = float.Epsilon;
    }
    public float Time { get; set; }
    public bool IsCurrent { get { return Time > 0; } }
    /// <summary>
    /// Fraction complete. For example, Time 3 with TimeInDays 6 gives 0.5. A TimeInDays of zero
    /// produces infinity under float division instead of throwing.
    /// </summary>
    public float Progress { get { return Time / TimeInDays; } }

    /// <summary>
    /// Both properties look up keys of the form "TRAININGS.&lt;Id&gt;.Title" or
    /// "TRAININGS.&lt;Id&gt;.Description".
    /// </summary>
    public string LocalizedName { get { return I2.Loc.LocalizationManager.GetTermTranslation("TRAININGS." + Id.ToString() + ".Title"); } }
    public string LocalizedDescription { get { return I2.Loc.LocalizationManager.GetTermTranslation("TRAININGS." + Id.ToString() + ".Description"); } }
}
