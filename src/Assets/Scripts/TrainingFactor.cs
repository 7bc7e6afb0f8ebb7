/// <summary>
/// Holds global tuning values as mutable statics. TrainingFactor's multipliers start at the neutral
/// 1, with LoansLevelAcces at 0 and LogisticManagment false, and DefaultValue puts each one back.
/// Balancer turns levels, stages, durability and the difficulty read from LogisticManager.Instance
/// into randomized contract sizes and rewards, animal prices, breakdown checks and difficulty
/// multipliers. Nothing here applies the factors; callers read and change them directly.
/// </summary>
public static class TrainingFactor
{
    public static float StaffSrengthFactor = 1f;
    public static float ProductsAndCropsPriceFactor = 1f;
    public static float GrantChanceFactor = 1f;
    public static float ReduceBillFactor = 1f;
    public static float MachineSpoilageFactor = 1f;
    public static float NegotiatingTechniquesFactor = 1f;
    public static float ProductionManagmentFactor = 1f;
    public static float HRStaffFactor = 1f;
    public static float FruitCollectionFactor = 1f;
    public static float HoneyCollectionFactor = 1f;
    public static float CattleReproduceFactor = 1f;
    public static float PoultryReproduceFactor = 1f;
    public static float RabbitsReproduceFactor = 1f;
    public static float LoansLevelAcces = 0;
    public static float ReduceLoansFactor = 1f;
    public static float StorageCapacityFactor = 1f;
    public static bool LogisticManagment = false;
    public static float PermanentStaffRecoveryFactor = 1f;
    public static float SeasonalStaffRecoveryFactor = 1f;
    public static float FieldWeedinessFactor = 1f;
    public static float FieldInsectsFactor = 1f;
    public static float FieldFungsFactor = 1f;
    public static float AnimalsSicknessFactor = 1f;
    public static float NegotiationMachineFactor = 1f;
    public static float EffectiveMarketingTechniquesFactor = 1f;
    public static float LandManagmentFactory = 1f;
    public static float ReduceBillBaseFactor = 1f;
    public static float MachineStrengthFactor = 1f;
    public static float StaffBaseStrengthFactor = 1f;
    public static float HarvestingFactor = 1f;
    public static float FarmersBreedingFactor = 1f;
    /// <summary>
    /// Keep in step with the field initializers above; a field added without a reset here keeps its
    /// changed value after a call.
    /// </summary>
    public static void DefaultValue()
    {
        StaffSrengthFactor = 1f;
        ProductsAndCropsPriceFactor = 1f;
        GrantChanceFactor = 1f;
        ReduceBillFactor = 1f;
        MachineSpoilageFactor = 1f;
        NegotiatingTechniquesFactor = 1f;
        ProductionManagmentFactor = 1f;
        HRStaffFactor = 1f;
        FruitCollectionFactor = 1f;
        HoneyCollectionFactor = 1f;
        CattleReproduceFactor = 1f;
        PoultryReproduceFactor = 1f;
        RabbitsReproduceFactor = 1f;
        LoansLevelAcces = 0f;
        ReduceLoansFactor = 1f;
        StorageCapacityFactor = 1f;
        LogisticManagment = false;
        PermanentStaffRecoveryFactor = 1f;
        SeasonalStaffRecoveryFactor = 1f;
        FieldWeedinessFactor = 1f;
        FieldInsectsFactor = 1f;
        FieldFungsFactor = 1f;
        AnimalsSicknessFactor = 1f;
        NegotiationMachineFactor = 1f;
        EffectiveMarketingTechniquesFactor = 1f;
        LandManagmentFactory = 1f;
        ReduceBillBaseFactor = 1f;
        MachineStrengthFactor = 1f;
        StaffBaseStrengthFactor = 1f;
        HarvestingFactor = 1f; ;
        FarmersBreedingFactor = 1f; ;
    }
}
public static class Balancer
{
    public static float ContractResources(Resource res, int level)
    {
        float seedFactor = 1;
        if (res is SeedResource)
        {
            seedFactor = (res as SeedResource).Plant.GrowEfficiency;
        }
        // The division and multiplication by 10 cancel, so this rounds to the nearest whole unit
        // and Max keeps it at least 1; e.g. level 4, roll 1.0, GrowEfficiency 1.2 gives 5 * 1.2 =
        // 6.
        return UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt((level + 1) * UnityEngine.Random.Range(0.75f, 1.25f) * seedFactor / 10f * 10f));
    }
    public static float ContractReward(int level)
    {
        // Floor before multiplying by 100 keeps rewards in steps of 100; e.g. level 2 with roll
        // 0.9 gives floor(27) * 100 = 2700.
        return UnityEngine.Mathf.Floor(10 * (level + 1) * UnityEngine.Random.Range(0.75f, 1.25f)) * (100);
    }
    /// <summary>
    /// Integer Range excludes its upper bound, so levels run 0 to 9.
    /// </summary>
    public static int RanomizeContractLevel { get { return UnityEngine.Random.Range(0, 10); } }

    public static float SicknessHealthDecreaser = 0.05f;
    public static float FeedHealthDecreaser = 0.025f;
    
    public static float AnimalGrowRandom => UnityEngine.Random.Range(0.9f, 1.1f);
    public static float AnimalBuyPrice(Assets.Scripts.AI.Animal animal, int stage)
    {
        return animal.BasePrice * AnimalStageMultiplier(stage);
    }
    public static float AnimalSellPrice(Assets.Scripts.AI.Animal animal, int stage)
    {
        // Selling returns 80% of the buy price; e.g. BasePrice 100 at stage 1 buys for 50 and
        // sells for 40.
        return animal.BasePrice * AnimalStageMultiplier(stage) * 0.8f; 
    }
    /// <summary>
    /// Only stage 1 halves the price; every other stage, including negatives, pays the full base
    /// price.
    /// </summary>
    private static float AnimalStageMultiplier(int stage)
    {
        switch (stage)
        {
            case 0: return 1;
            case 1: return 0.5f;
            default: return 1;
        }
    }

    public static bool IsMachineBroke(Machine m)
    {
        // A break happens when the elapsed days exceed a roll in 0 to 180 * durability, so with
        // durability 1 a one-day step breaks with chance about 1/180; at durability 0 the roll is
        // 0 and any positive step breaks.
        return TimeManager.DeltaTimeInDays > UnityEngine.Random.Range(0f, 180f * m.CurrentDurability);
    }
    public static float ProduceMultiplier
    {
        get
        {
            switch (Difficulty)
            {
                case Difficulty.Easy: return 1.10f;
                case Difficulty.Medium: return 1f;
                case Difficulty.Hard: return 0.9f;
                default: return 1;
            }
        }
    }
    public static float SicknessChanceMultiplier
    {
        get
        {
            switch (Difficulty)
            {
                case Difficulty.Easy: return 0.9f;
                case Difficulty.Medium: return 1;
                case Difficulty.Hard: return 1.1f;
                default: return 1f;
            }
        }
    }
    public static float ExpirationDateOffset
    {
        get
        {
            switch (Difficulty)
            {
                // Only Easy grants an offset of 14; the other levels add nothing.
                case Difficulty.Easy: return 14;
                case Difficulty.Medium: return 0f;
                case Difficulty.Hard: return 0;
                default: return 0;
            }
        }
    }
    public static Difficulty Difficulty
    {
        get
        {
            // The integer level is cast straight to the enum; values with no named member hit each
            // switch's default and get the neutral value.
            return (Difficulty)LogisticManager.Instance.DifficultyLevel;
        }
    }
}
