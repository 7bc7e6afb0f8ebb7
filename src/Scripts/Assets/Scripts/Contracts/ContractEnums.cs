// Written for the port: the enums of contracts. Saves store ContractSaveDataType and
// ContractStatus as ints; the status name is a localization term ("ContractStatus.<name>").
namespace Assets.Scripts.Contracts
{
    /// <summary>
    /// Saved as ints, so new values go at the end and existing ones keep their order.
    /// </summary>
    public enum ContractStatus
    {
        None,
        NotActive,
        Active,
        Success,
        Failed,
        Rejected
    }

    public enum ContractSaveDataType
    {
        CreateAField,
        Cut,
        FullfilStaffBuilding,
        FullfilWarehouse,
        GrowAnimal,
        HaveAResource,
        HireAStaff,
        SellAnimal,
        Sowing,
        SurviveForAYear,
        TakeALoan,
        TakeAnimalResource,
        TrainAStaff,
        Build,
        BuyMachine,
        BuyUsedMachine
    }

    // ORDER MATTERS: ContractsManager draws a random int below Length (or takes the console's
    // number) and switches on the values.
    public enum ContractsType
    {
        /// <summary>
        /// Random draws take 0 up to Length, exclusive, so Length must stay last.
        /// </summary>
        CONSTRUCT,
        BUY_MACHINE,
        FIELD,
        CUT_DOWN_FOLIAGE,
        GROW,
        HIRE_STAFF,
        SELL_ANIMAL,
        SEED,
        TAKE_A_LOAN,
        TAKE_ANIMAL_RESOURCE,
        TRAIN_STAFF,
        Length
    }
}
