// Written for the port (the original class was missing): the game events that lead ContractsManager.GetContractByGameplay
// to offer the next contract of the early game. Each value is the contract number that GetContractGamePlay offers.
namespace Assets.Scripts.Contracts
{
    public static class ContractGamePlay
    {
        public const int OpenTOTGDetailed = 6;      // a field was made: sow it
        public const int BuildAnOwnersBuilding = 5; // the owners building stands: make a field
        public const int CreateBuilding = 2;        // a staff building stands: hire staff
        public const int Hire = 3;                  // staff was hired: train them
        public const int OpenHRSD = 1;              // staff was trained: grow animals
        public const int Sowing = 7;                // a field was sown: harvest its crop
    }
}
