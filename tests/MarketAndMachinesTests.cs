// Jobs of the driving vehicles (market deliveries, machines, building materials): started as the player starts them.
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Models;
using UnityEngine;
using Xunit;

namespace FarmManager.Tests
{
    // One farm for the class: the owner's house, a warehouse and a garage; the game runs at 4x speed.
    public class DrivingFarm
    {
        /// <summary>
        /// Built once per test class by xUnit's class fixture, so every test in the class shares
        /// this house, warehouse and garage. Stock, cash and vehicles left by one test are still
        /// there for the next.
        /// </summary>
        public readonly Building House;
        public readonly WarehouseBuilding Warehouse;
        public readonly GarageBuilding Garage;

        /// <summary>
        /// Game.Start runs before any Farm.Build, because the buildings are placed into the started
        /// game. If Build returned null, the casts below would give null rather than throw; a
        /// building of another type would throw InvalidCastException.
        /// </summary>
        public DrivingFarm()
        {
            Game.Start();
            House = Farm.Build("OwnersHouse", new Vector3(700, 0, 790));
            Warehouse = (WarehouseBuilding)Farm.Build("Warehouse", new Vector3(800, 0, 800));
            Garage = (GarageBuilding)Farm.Build("Garage", new Vector3(760, 0, 830));
            Game.Console("timescale 4");
        }
    }

    /// <summary>
    /// xUnit makes a new instance of this class for each test but reuses one DrivingFarm. For that
    /// reason the tests read cash and stock just before acting and check the change, not absolute
    /// amounts.
    /// </summary>
    public class MarketAndMachinesTests : IClassFixture<DrivingFarm>
    {
        readonly Building house;
        readonly WarehouseBuilding warehouse;
        readonly GarageBuilding garage;

        public MarketAndMachinesTests(DrivingFarm farm)
        {
            house = farm.House;
            warehouse = farm.Warehouse;
            garage = farm.Garage;
        }

        /// <summary>
        /// True only when the logistics manager holds no DeliveringResourcesCall at all. A wait on
        /// it therefore also waits for deliveries that earlier steps started, not only the latest
        /// one.
        /// </summary>
        static bool NoDelivery() => !LogisticManager.Instance.Calls.OfType<DeliveringResourcesCall>().Any();

        // The market modal (opened once) on the tab, with the resource clicked and the amount typed.
        static MarketModal Market(bool sell, string resource, int amount)
        {
            // The modal is opened through its action button only while no instance exists. Later
            // calls reuse the open modal and only switch tabs.
            if (MarketModal.Instance == null)
            {
                Farm.Press("MarketActionButton");
                // The 60 frames give the newly opened modal time to appear before its toggles are
                // touched.
                Game.Frames(60);
            }
            (sell ? MarketModal.Instance.SellTab : MarketModal.Instance.BuyTab).isOn = true;
            (sell ? MarketModal.Instance.BuyTab : MarketModal.Instance.SellTab).isOn = false;
            // Both toggles are set by hand, one on and one off, and the frames let the list
            // rebuild for the chosen tab before an item is searched.
            Game.Frames(60);
            // First throws if no list item shows this display name. The click is sent with null
            // event data, straight to the item's button.
            MarketModal.Instance.GetComponentsInChildren<ResourceListItem>().First(i => i.Resource.Resource.DisplayName == resource).GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
            // Only the text is written; no edit event is raised. The buy and sell buttons are
            // clicked afterwards by the caller.
            MarketModal.Instance.AmountInput.text = amount.ToString();
            return MarketModal.Instance;
        }

        /// <summary>
        /// Reads the market's last price for the resource at the moment of the call. Callers
        /// multiply it by the amount to get the expected cash change.
        /// </summary>
        static float Price(string resource) => MarketManager.Instance.GetPrices(GameManager.GetResource(resource)).LastPrice;

        [Fact]
        public void BoughtResourceIsPaidAndBroughtByTruckToTheWarehouse()
        {
            var seeds = GameManager.GetResource("WheatSeeds");
            var market = Market(false, "WheatSeeds", 10);
            // Cash and stock are read after the tab is set up and before the click, so the asserts
            // measure only this purchase.
            float cash = Wallet.Instance.Cash, stock = warehouse.StoredResources.Amount(seeds);
            market.BuyBtn.OnPointerClick(null);
            // Payment is immediate. For example, at a last price of 2.5, buying 10 takes 25 from
            // cash; the comparison uses 2 decimal places.
            Assert.Equal(cash - 10 * Price("WheatSeeds"), Wallet.Instance.Cash, 2);
            // Right after paying, the warehouse is unchanged, because the seeds only arrive with
            // the truck.
            Assert.Equal(stock, warehouse.StoredResources.Amount(seeds));
            // RunUntil returns false if the condition is still unmet at the 200 limit, which fails
            // the assert.
            Assert.True(Game.RunUntil(NoDelivery, 200f));
            Assert.Equal(stock + 10, warehouse.StoredResources.Amount(seeds));
        }

        [Fact]
        public void SoldResourceIsPaidAndCollectedByTruck()
        {
            // The console supply gives the warehouse at least 20 potato seeds, so selling 5 cannot
            // fail for lack of stock.
            Game.Console("supply PotatoSeeds 20");
            var seeds = GameManager.GetResource("PotatoSeeds");
            var market = Market(true, "PotatoSeeds", 5);
            float cash = Wallet.Instance.Cash, stock = warehouse.StoredResources.Amount(seeds);
            // On the sell tab only the sell button is active and the buy button is hidden.
            Assert.True(market.SellBtn.gameObject.activeSelf && !market.BuyBtn.gameObject.activeSelf);
            market.SellBtn.OnPointerClick(null);
            // The sale is paid at once: cash rises by 5 times the last price.
            Assert.Equal(cash + 5 * Price("PotatoSeeds"), Wallet.Instance.Cash, 2);
            Assert.True(Game.RunUntil(NoDelivery, 200f));
            // The stock falls only once the truck has collected the goods and no delivery call is
            // left.
            Assert.Equal(stock - 5, warehouse.StoredResources.Amount(seeds));
        }

        // The machines market opened from the actions menu: a new machine of the name clicked, bought, the garage chosen.
        internal static DeliveringMachineCall BuyMachine(string name, GarageBuilding garage, out float price, out float paid, System.Func<MarketMachine, bool> used = null)
        {
            ActionsMenu.Instance.MachinesMarketActionButton.OnPointerClick(null);
            Game.Frames(100);
            var modal = Game.Find<MachinesMarketModal>();
            modal.BuyToggle.isOn = true;
            Game.Frames(100);
            // The conditional binds before &&. With a used filter given, only the filter decides
            // and name is ignored. Without one, the item must have this name and an
            // OverridenDurability of exactly 1, meaning a new machine.
            var item = modal.GetComponentsInChildren<MachineListItem>().First(m => used != null ? used(m.GetMarketMachine()) : m.GetMachine().Name == name && m.GetMarketMachine().OverridenDurability == 1f);
            price = item.GetMarketMachine().GetPrice;
            item.GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
            // The buy button is fired through its onClick event rather than a pointer click.
            modal.BuyButton.onClick.Invoke();
            Game.Frames(10);
            paid = Wallet.Instance.Cash;
            // Single throws unless the chooser lists the given garage exactly once.
            Game.Find<GarageChooserModal>().GetComponentsInChildren<GarageListItem>().Single(g => g.Garage == garage).GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
            paid -= Wallet.Instance.Cash;
            Game.Frames(10);
            // The market modal is looked up again and closed, so the next call reopens it from the
            // actions menu.
            Game.Find<MachinesMarketModal>().Close();
            return LogisticManager.Instance.Calls.OfType<DeliveringMachineCall>().Last();
        }

        /// <summary>
        /// Waits up to 150 for the delivery call to leave the logistics list, then returns the
        /// machine standing in the call's parking slot.
        /// </summary>
        internal static Machine Delivered(DeliveringMachineCall call)
        {
            Assert.True(Game.RunUntil(() => !LogisticManager.Instance.Calls.Contains(call), 150f));
            return call.Parking.Machine;
        }

        [Fact]
        public void BoughtMachineIsPaidDeliveredAndParkedInTheChosenGarage()
        {
            var call = BuyMachine("Tractor", garage, out float price, out float paid);
            // The money taken from the wallet matches the list price within 0.1.
            Assert.Equal(price, paid, 0.1);
            Assert.Same(garage, call.Parking.Garage);
            Assert.Equal("Tractor", call.Vehicle.Name);
            var tractor = Delivered(call);
            Assert.True(tractor.IsParked && !tractor.IsBroken);
            tractor.ShowModal();
            Game.Frames(10);
            var modal = Game.Find<MachineModal>();
            Assert.Same(tractor, modal.Machine);
            // A new, parked tractor can be sold, so the sell button of its modal is interactable.
            Assert.True(modal.SellButton.interactable);
            modal.Close();
        }

        /// <summary>
        /// Shows the machine's modal and returns the MachineModal found after 10 frames, for the
        /// caller to click its buttons.
        /// </summary>
        static MachineModal OpenModal(Machine machine)
        {
            machine.ShowModal();
            Game.Frames(10);
            return Game.Find<MachineModal>();
        }

        // The sell button of the machine's modal opens the market's sell tab on it; its sell button sells.
        static void SellFromModal(Machine machine)
        {
            // The modal's sell button opens the machines market. The 60 frames let the market
            // appear before it is looked up.
            OpenModal(machine).SellButton.onClick.Invoke();
            Game.Frames(60);
            var market = Game.Find<MachinesMarketModal>();
            // The market's own sell button completes the sale; the market is then closed.
            market.SellButton.onClick.Invoke();
            Game.Frames(5);
            market.Close();
        }

        // From the machine's modal: broken (setbroken) it is not sold; the mechanic repairs it; then it is sold at
        // the price its sell list shows, new price x (durability / 2 + 0.5) x 0.7 (less the market's 10 %), and leaves its parking.
        [Fact]
        public void BrokenMachineIsRepairedByTheMechanicAndSoldFromItsModal()
        {
            var call = BuyMachine("Tractor", garage, out _, out _);
            var tractor = Delivered(call);
            OpenModal(tractor);
            // The modal is opened before the console command, and the tractor itself is then
            // checked for the broken state.
            Game.Console("setbroken");
            Assert.True(tractor.IsBroken);
            float cash = Wallet.Instance.Cash;
            SellFromModal(tractor);
            // While broken, the sale gives no cash and the tractor object still exists. Unity's
            // overloaded != reports a destroyed object as null.
            Assert.True(Wallet.Instance.Cash <= cash && tractor != null);
            OpenModal(tractor).CallMechanicButton.onClick.Invoke();
            Assert.Contains(LogisticManager.Instance.Calls, c => c is RepairMachineCall);
            Assert.True(Game.RunUntil(() => !LogisticManager.Instance.Calls.Any(c => c is RepairMachineCall), 150f));
            Assert.False(tractor.IsBroken);
            // The mechanic's repair clears the broken state but leaves durability below 1, and
            // this durability drives the sale price below.
            float durability = tractor.CurrentDurability;
            Assert.True(durability < 1f);
            // The history length before the sale lets Skip select only the new entries, among
            // which exactly one tractor sale must be.
            int sales = Wallet.Instance.GetHistory().Count;
            SellFromModal(tractor);
            var sale = Wallet.Instance.GetHistory().Skip(sales).Single(t => t.Name == "MACHINE.Tractor");
            // Worked example: new price 100000 and durability 0.6 give 100000 × 0.8 × 0.7 = 56000,
            // rounded, then × 0.9 = 50400, checked within 1.
            Assert.Equal(Mathf.Round(GameManager.Machines.First(m => m.Name == "Tractor").GetPrice * (durability * 0.5f + 0.5f) * 0.7f) * 0.9f, sale.Amount, 1.0);
            // After a successful sale the tractor has been destroyed (Unity's == null) and its
            // parking slot is empty.
            Assert.True(tractor == null);
            Assert.True(call.Parking.Machine == null);
        }

        // A used vehicle bought worn (durability under 0.7; the market draws new used machines every 30 days) shows the
        // renovation button in its modal; the mechanic works on it until it is 0.2 less worn, then the renovation is paid.
        [Fact]
        public void WornMachineIsRenovatedByTheMechanicFromItsModal()
        {
            MarketMachine worn = null;
            // Up to 5 times, the market is moved on 31 days until it lists a worn vehicle that is
            // visible in the market. The assignment inside the loop condition keeps the found
            // machine in worn.
            for (int i = 0; i < 5 && (worn = MarketManager.Instance.Machines.FirstOrDefault(m => m.OverridenDurability < 0.7f && m.Machine is Assets.Scripts.Machines.Vehicle && m.Machine.VisibleInMarket)) == null; i++)
            {
                Game.Console("days 31");
            }
            // The name is null because the filter picks the exact market machine found above.
            var machine = Delivered(BuyMachine(null, garage, out _, out _, m => m == worn));
            // The destruction before the work is kept to measure what the renovation removes.
            float destruction = machine.Destruction;
            var modal = OpenModal(machine);
            Assert.True(modal.CallMechanicRenovationButton.gameObject.activeSelf && modal.CallMechanicRenovationButton.interactable);
            int payments = Wallet.Instance.GetHistory().Count;
            modal.CallMechanicRenovationButton.onClick.Invoke();
            Assert.True(Game.RunUntil(() => !LogisticManager.Instance.Calls.Any(c => c is RepairMachineCall), 150f));
            // For example, a destruction of 0.5 must end between 0.289 and 0.3 after the
            // mechanic's visit.
            Assert.InRange(machine.Destruction, destruction - 0.211f, destruction - 0.2f);
            var paid = Wallet.Instance.GetHistory().Skip(payments).Single(t => t.Name == "WALLET.Pay.Mechanic");
            // The renovation cost is read after the work and matches the payment exactly; payments
            // are recorded as negative amounts.
            Assert.Equal(-machine.RenovationCost(), paid.Amount);
            modal.Close();
        }

        // Re-park from the machine's modal: the garage chooser lists a second garage; its click moves the machine to a parking there.
        [Fact]
        public void ParkedMachineIsMovedToAnotherGarageFromItsModal()
        {
            // The farm's terrain is drawn at random: the first place where the garage can stand.
            var second = (GarageBuilding)new[] { new Vector3(820, 0, 740), new Vector3(700, 0, 740), new Vector3(840, 0, 700) }.Select(p => Farm.Build("Garage", p)).First(b => b != null);
            var tractor = Delivered(BuyMachine("Tractor", garage, out _, out _));
            // The old parking is kept so the test can check that the move emptied it.
            var old = tractor.GarageParking;
            var modal = OpenModal(tractor);
            modal.ReparkButton.onClick.Invoke();
            Game.Frames(10);
            // The garage item is clicked through its own Click method instead of its button.
            Game.Find<GarageChooserModal>().GetComponentsInChildren<GarageListItem>().Single(g => g.Garage == second).Click();
            Game.Frames(10);
            Assert.Same(second, tractor.GarageParking.Garage);
            Assert.Same(tractor, tractor.GarageParking.Machine);
            Assert.True(old.Machine == null && tractor.IsParked);
            modal.Close();
        }

        // A machine on its way (the bought tractor driven to its garage) shows the teleport buttons in its modal while it
        // can be teleported; the teleport button puts it at its destination, where it parks at once.
        [Fact]
        public void DrivingMachineIsTeleportedFromItsModal()
        {
            var call = BuyMachine("Tractor", garage, out _, out _);
            // Waits up to 30 until the call has a vehicle on the road that can be teleported.
            Assert.True(Game.RunUntil(() => call.Vehicle != null && call.Vehicle.CanBeTeleport, 30f));
            var tractor = call.Vehicle;
            var modal = OpenModal(tractor);
            Game.Frames(40);
            // The distance over 100 makes sure the teleport really moves the tractor.
            Assert.True(modal.BottomTeleportButtons.activeSelf && Vector3.Distance(tractor.transform.position, call.Parking.transform.position) > 100f);
            modal.BottomTeleportButtons.GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
            // The position is checked right after the click with no frames run, so the move is
            // immediate.
            Assert.True(Vector3.Distance(tractor.transform.position, call.Parking.transform.position) < 10f);
            // With the tractor at its destination, the delivery call ends within 5 and the tractor
            // counts as parked.
            Assert.True(Game.RunUntil(() => !LogisticManager.Instance.Calls.Contains(call), 5f));
            Assert.True(tractor.IsParked);
            modal.Close();
        }

        // The owner's trade tab: the resource switched on, 10 kept; the trader (`trader`) sells the rest at the market's price.
        [Fact]
        public void TraderSellsTheStockAboveTheAmountKept()
        {
            var fertilizer = GameManager.GetResource("Fertilizer");
            Game.Console("supply Fertilizer 30");
            house.ShowModal();
            Game.Frames(10);
            var owners = Game.Find<OwnersBuildingModal>();
            // The owner's modal child "Tab8" is the trade tab that this test switches on.
            owners.transform.Find("Tab8").GetComponent<UnityEngine.UI.Toggle>().isOn = true;
            Game.Frames(60);
            var item = owners.GetComponentsInChildren<TradeListItem>().First(i => i.Resource == fertilizer);
            // Setting the text raises no event, so onEndEdit is invoked by hand. With the more,
            // more and less clicks, the test expects 9 + 1 + 1 − 1 = 10 kept.
            item.TradeAmount.text = "9";
            item.TradeAmount.onEndEdit.Invoke("9");
            item.ButtonMore.OnPointerClick(null);
            item.ButtonMore.OnPointerClick(null);
            item.ButtonLess.OnPointerClick(null);
            // Switching the toggle on enables trading of fertilizer with the amount set above.
            item.ItemToggle.isOn = true;
            owners.Close();
            // The stock includes the 30 supplied plus any fertilizer already stored.
            float stock = warehouse.StoredResources.Amount(fertilizer);
            int sales = Wallet.Instance.GetHistory().Count;
            // The trader console command starts the trader, whose TraderCall is then awaited up to
            // 150.
            Game.Console("trader");
            Assert.True(Game.RunUntil(() => !LogisticManager.Instance.Calls.Any(c => c is TraderCall), 150f));
            // The trade entry is set to amount 0 with both flags false before the stock and sale
            // are checked.
            LogisticManager.Instance.SetTradeResource(fertilizer, 0, false, false);
            Assert.Equal(10, warehouse.StoredResources.Amount(fertilizer));
            var sale = Wallet.Instance.GetHistory().Skip(sales).Single(t => t.Name == fertilizer.DisplayName);
            // For example, a stock of 30 at a price of 2 gives (30 − 10) × 2 = 40, checked within
            // 1.
            Assert.Equal((stock - 10) * Price("Fertilizer"), sale.Amount, 1.0);
        }

        [Fact]
        public void BuildingIsFinishedAfterTheMaterialsTruckArrives()
        {
            // This local house hides the field. With the third argument false, the staff house
            // stays under construction, as the next assert checks, and a materials delivery call
            // is started.
            Building house = Farm.Build("StaffHouse", new Vector3(730, 0, 790), false);
            Assert.True(house.IsBeingBuilt);
            Assert.Contains(LogisticManager.Instance.Calls, c => c is DeliveringBuildingResourcesCall);
            // Construction must end within 100 once the materials truck has arrived.
            Assert.True(Game.RunUntil(() => !house.IsBeingBuilt, 100f));
        }
    }
}
