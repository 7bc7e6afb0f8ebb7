// Jobs F and G (animals, bees, production, storage, utility buildings): started as the player starts them, checked on
// their result. The game is started on a fixed terrain seed, so that the buildings land where the tests place them.
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Buildings;
using Assets.Scripts.Models;
using Assets.Scripts.AI;
using Assets.Scripts.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace FarmManager.Tests
{
    // One game for the class; each test places its own buildings.
    public class AnimalsFarm
    {
        public AnimalsFarm()
        {
            Game.Start(false, "--seed", "1234");
            // Enough cash for every building and purchase in this class. The tests compare cash
            // and history sums before and after, never absolute amounts.
            Game.Console("money 2000000");
        }
    }

    /// <summary>
    /// xUnit creates one AnimalsFarm for all tests here, so buildings, staff and wallet history
    /// carry over between tests in whatever order they run. The helpers reuse an existing building
    /// before building one.
    /// </summary>
    public class AnimalsAndProductionTests : IClassFixture<AnimalsFarm>
    {
        /// <summary>
        /// Taking the fixture as a parameter is what makes xUnit start the game before the first
        /// test; nothing of it is kept.
        /// </summary>
        public AnimalsAndProductionTests(AnimalsFarm farm)
        {
        }

        /// <summary>
        /// Returns the modal of type T found five frames after ShowModal. Callers use it at once,
        /// so T must be the modal this building opens.
        /// </summary>
        static T Open<T>(Building building) where T : Object
        {
            building.ShowModal();
            Game.Frames(5);
            return Game.Find<T>();
        }

        // A worker hired into a staff house (the owner's house and the staff house are built once for the class).
        static Staff Hire()
        {
            var owner = LogisticManager.Instance.GetAllBuildings<OwnersBuilding>().FirstOrDefault() ?? (OwnersBuilding)Farm.Build("OwnersHouse", new Vector3(820, 0, 790));
            var house = LogisticManager.Instance.GetAllBuildings<StaffBuilding>().FirstOrDefault() ?? (StaffBuilding)Farm.Build("StaffHouse", new Vector3(720, 0, 830));
            // Staff before the hire: Single below fails unless exactly one worker was added.
            var before = LogisticManager.Instance.Staff.ToList();
            owner.Hire(StaffHeader.Randomize(), house);
            Assert.True(Game.RunUntil(() => LogisticManager.Instance.Staff.Count > before.Count, 10));
            return LogisticManager.Instance.Staff.Except(before).Single();
        }

        // A warehouse of the farm (built if there is none yet).
        static WarehouseBuilding Store()
        {
            return LogisticManager.Instance.GetAllBuildings<WarehouseBuilding>().FirstOrDefault() ?? (WarehouseBuilding)Farm.Build("Warehouse", new Vector3(700, 0, 780));
        }

        /// <summary>
        /// Costs are entered as negative amounts, so a cost of 300 takes Sum from -100 to -400.
        /// History from earlier tests stays, so tests take a Sum first and compare the change.
        /// </summary>
        static float Sum(string transaction)
        {
            return Wallet.Instance.GetHistory().Where(h => h.Name == transaction).Sum(h => h.Amount);
        }

        // Sell pays the animal's price, slaughter keeps it in stock as a resource, relocation moves it to another
        // building.
        [Fact]
        public void CowsAreSoldSlaughteredAndRelocated()
        {
            var shed = (AnimalsBuilding)Farm.Build("Cowshed", new Vector3(700, 0, 850));
            var other = (AnimalsBuilding)Farm.Build("Cowshed", new Vector3(760, 0, 850));
            Assert.NotNull(other);
            // The species from the chooser's item (a cowshed keeps cows): the chooser closes, the food tab lists its foods.
            Open<AnimalsBuildingModal>(other).ChooseAnimalButton.OnPointerClick(null);
            Game.Frames(2);
            // Single: the cowshed's chooser must list one species only.
            Game.Find<AnimalChooserModal>().GetComponentsInChildren<AnimalListItem>().Single().GetComponent<Button>().OnPointerClick(null);
            Game.Frames(2);
            Assert.Null(Game.Find<AnimalChooserModal>());
            // One food item for each allowed food of the chosen species.
            Assert.Equal(other.CurrentAnimalPrefab.GetAllowedFood.Length, other.FoodListItems.Count);
            // On the food tab a slider turns auto feeding off; the auto button turns it back on.
            var empty = Open<AnimalsBuildingModal>(other);
            // extendedToggles[1] is the food tab, here and in
            // StaffFeedCowsByTheMixAndStoreTheMilk.
            empty.extendedToggles[1].GetComponent<Toggle>().isOn = true;
            other.FoodListItems[0].FoodSlider.value = 0.9f;
            Assert.False(other.AutoFoodEnabled);
            empty.transform.Find("AutoFoodButton").GetComponent<Button>().OnPointerClick(null);
            Assert.True(other.AutoFoodEnabled);
            FarmHost.Host.Key("Escape");
            for (int i = 0; i < 4; i++)
            {
                shed.SpawnAnimal(AgeStage.Adult);
            }
            var modal = Open<AnimalsBuildingModal>(shed);
            // The animal Sell is expected to take, the lowest Health * (1 - Age). Health 0.5 at
            // Age 0.8 gives 0.1 and goes before Health 1 at Age 0.5, which gives 0.5.
            Animal weakest = shed.AssignedAnimals.OrderBy(a => a.Health * (1 - a.Age)).First();
            float price = Balancer.AnimalSellPrice(weakest, (int)weakest.AgeStage);
            float cash = Wallet.Instance.Cash;
            modal.Sell();
            // Exact float equality: the sale must add the Balancer price unchanged.
            Assert.Equal(cash + price, Wallet.Instance.Cash);
            Assert.Equal(3, shed.AssignedAnimals.Count);
            // With 3 animals left, 3 of the animal resource are in stock.
            Assert.Equal(3f, shed.StoredResources.Amount(shed.CurrentAnimalPrefab.AsResource));

            modal.Slaughter();
            Assert.Equal(2, shed.AssignedAnimals.Count);
            // Slaughter takes one from the herd but keeps it in stock: 2 animals, still 3 in
            // stock.
            Assert.Equal(3f, shed.StoredResources.Amount(shed.CurrentAnimalPrefab.AsResource));

            modal.Transfer();
            Game.Frames(3);
            var chooser = Game.Find<RelocateAnimalsChooserModal>();
            // The amount by + + - shows in the field; the buildings' list takes it when the field's edit ends.
            var more = chooser.transform.Find("ButtonMore").GetComponent<Button>();
            more.OnPointerClick(null);
            more.OnPointerClick(null);
            chooser.transform.Find("ButtonLess").GetComponent<Button>().OnPointerClick(null);
            Assert.Equal("1", chooser.TradeAmount.text);
            chooser.TradeAmount.OnPointerClick(null);
            chooser.TradeAmount.DeactivateInputField();
            Game.Frames(1);
            chooser.GetComponentsInChildren<AnimalsBuildingListItem>().Single(item => item.m_AnimalsBuildingNew == other).GetComponent<Button>().OnPointerClick(null);
            // One of the shed's 2 moved. The other cowshed had no animals, as its species was
            // chosen but none spawned.
            Assert.Single(shed.AssignedAnimals);
            Assert.Single(other.AssignedAnimals);
        }

        // Buy pays the young animal's price at once; a pickup with the animal truck brings the cow to the shed, off the truck.
        [Fact]
        public void BoughtCowIsDelivered()
        {
            var shed = (AnimalsBuilding)Farm.Build("Cowshed", new Vector3(700, 0, 810));
            var modal = Open<AnimalsBuildingModal>(shed);
            // Stage 0 gives the young animal's price.
            float price = Balancer.AnimalBuyPrice(shed.CurrentAnimalPrefab, 0);
            float cash = Wallet.Instance.Cash;
            modal.BuyButton.onClick.Invoke();
            Assert.Equal(cash - price, Wallet.Instance.Cash);
            // The purchase opens a delivery call at once; the last check waits for it to clear
            // after the cow is in the shed.
            Assert.NotNull(shed.DeliveringCall);
            Assert.True(Game.RunUntil(() => shed.AssignedAnimals.Count == 1, 300));
            // The cow leaves the truck: nothing of it stays on the truck's spawn.
            Game.Frames(2);
            // The truck's spawn is the only AnimalsSpawn with no building; Single fails if there
            // is none or more than one.
            var truck = Object.FindObjectsOfType<AnimalsSpawn>().Single(s => s.AnimalsBuilding == null);
            Assert.Empty(truck.Animals);
            // Besides its list, the spawn must keep no child object of the cow.
            Assert.Equal(0, truck.transform.childCount);
            Assert.True(Game.RunUntil(() => shed.DeliveringCall == null, 30));
        }

        // The vet, called for a sick herd, drives in, treats the sick cows and is paid; the inseminator, called for a
        // herd ready for love, brings newborns and is paid.
        [Fact]
        public void VetCuresAndInseminatorBreeds()
        {
            var shed = (AnimalsBuilding)Farm.Build("Cowshed", new Vector3(700, 0, 700));
            for (int i = 0; i < 3; i++)
            {
                shed.SpawnAnimal(AgeStage.Adult);
            }
            shed.SetSick();
            var modal = Open<AnimalsBuildingModal>(shed);
            // Vet payments so far. The new one must lower this sum by VetPrice for the herd's size
            // and its first animal.
            float vet = Sum("WALLET.Pay.Vet");
            modal.CureButton.onClick.Invoke();
            Assert.True(shed.WaitingForVet);
            Assert.True(Game.RunUntil(() => !shed.WaitingForVet, 300));
            Assert.False(shed.IsSick);
            Assert.DoesNotContain(shed.AssignedAnimals, a => a.IsSick);
            Assert.Equal(vet - Wallet.VetPrice(shed.AssignedAnimals.Count, shed.AssignedAnimals[0]), Sum("WALLET.Pay.Vet"));

            shed.SetLove();
            float inseminator = Sum("WALLET.Pay.Inseminator");
            modal.LoveButton.onClick.Invoke();
            Assert.True(shed.WaitingForInseminator);
            Assert.True(Game.RunUntil(() => !shed.WaitingForInseminator, 300));
            // More than the 3 adults spawned, so newborns came.
            Assert.True(shed.AssignedAnimals.Count > 3);
            Assert.True(Sum("WALLET.Pay.Inseminator") < inseminator);
        }

        // The console's runaway task sends a cow of the open shed off onto the farm's land; a click on it brings it back
        // into the shed and the success panel shows the task (the place is drawn by Random: seeded here). The console's
        // setsick/cure/setlove act on the open shed.
        [Fact]
        public void RunawayCowIsCaughtByAClick()
        {
            var shed = (AnimalsBuilding)Farm.Build("Cowshed", new Vector3(700, 0, 680));
            shed.SpawnAnimal(AgeStage.Adult);
            shed.SpawnAnimal(AgeStage.Adult);
            Open<AnimalsBuildingModal>(shed);
            Game.Console("setsick");
            Assert.True(shed.IsSick);
            Game.Console("cure");
            Assert.False(shed.IsSick);
            Game.Console("setlove");
            Assert.True(shed.IsReadyForLove);

            UnityEngine.Random.InitState(1234);
            Game.Console("task animal");
            // Single also fails if an earlier test left a runaway task open.
            var task = Assert.Single(TaskManager.Instance.CurrentTasks.OfType<AnimalRunAwayTask>());
            var cow = task.Animal;
            Assert.True(cow.RunAway);
            FarmHost.Host.Key("Escape");
            GameManager.CameraController.MoveCamera(cow.transform.position);
            // The camera is moved and given 60 frames before the click on the land; BuyHive does
            // the same.
            Game.Frames(60);
            Farm.Click(cow.transform.position.x, cow.transform.position.z);
            Assert.Empty(TaskManager.Instance.CurrentTasks.OfType<AnimalRunAwayTask>());
            Assert.NotNull(Game.Find<SuccessPanel>());
            Assert.False(cow.RunAway);
            Game.Frames(2);
            // A destroyed Object converts to false. The caught cow must be the same object, still
            // alive, now in the shed.
            Assert.True(cow, "the caught cow is gone");
            Assert.Contains(cow, shed.AssignedAnimals);
            // The cow is a child of one of the shed's spawns again.
            Assert.Contains(cow.GetComponentInParent<AnimalsSpawn>(), shed.AnimalsSpawns);
        }

        // The farm's apiary (built once for the class) and a hive bought through its modal: Buy opens the hive
        // selector around the apiary, a click near it places the hive. The camera is left on the apiary.
        static HiveBuidling BuyHive()
        {
            var apiary = LogisticManager.Instance.GetAllBuildings<ApiaryBuilding>().FirstOrDefault() ?? (ApiaryBuilding)Farm.Build("Apiary", new Vector3(820, 0, 830));
            GameManager.CameraController.MoveCamera(apiary.transform.position);
            Game.Frames(60);
            // Hives before buying; the new hive is the one not in this list.
            var before = apiary.Hives.ToList();
            Open<ApiaryBuildingModal>(apiary).buyButton.onClick.Invoke();
            Vector3 at = apiary.transform.position;
            // Up to six spots 10 units around the apiary are clicked, but only until one places a
            // hive. A refused spot leaves the count unchanged, and Single fails if none took.
            foreach (var (dx, dz) in new[] { (10f, 0f), (-10f, 0f), (0f, 10f), (0f, -10f), (10f, 10f), (-10f, -10f) })
            {
                if (apiary.Hives.Count == before.Count)
                {
                    Farm.Click(at.x + dx, at.z + dz);
                }
            }
            return apiary.Hives.Except(before).Single();
        }

        // A hive is placed near the apiary and paid; Sell lets the player pick one of the apiary's hives to demolish,
        // which pays a third of its price back.
        [Fact]
        public void HiveIsBoughtNearTheApiaryAndSold()
        {
            float paid = Sum("Hive");
            var hive = BuyHive();
            var apiary = hive.Apiary;
            float price = hive.GetPrice;
            Assert.True(hive.transform.position.XZDistance(apiary.transform.position) <= apiary.MaxDistanceToHive);
            Assert.Equal(paid - price, Sum("Hive"));

            // Without staff the modal opens on the workers' tab; the hives' tab lists a square for each hive.
            var modal = Open<ApiaryBuildingModal>(apiary);
            // extendedToggles[0] is the hives' tab.
            modal.extendedToggles[0].Toggle.isOn = true;
            Game.Frames(2);
            Assert.Equal(apiary.Hives.Count, modal.AnimalsNormalContainer.Cast<Transform>().Count(c => c.gameObject.activeSelf));
            // Together with the check above, this means one child more than there are hives, and
            // that child is inactive.
            Assert.Equal(apiary.Hives.Count + 1, modal.AnimalsNormalContainer.childCount);
            modal.Sell();
            Farm.Click(hive.transform.position.x, hive.transform.position.z);
            FarmHost.Host.Key("Escape");
            Assert.DoesNotContain(hive, apiary.Hives);
            // A third of the price, rounded down, comes back. For a price of 500, 166 is refunded,
            // so Sum goes from paid - 500 to paid - 334.
            Assert.Equal(paid - price + Mathf.FloorToInt(price / 3f), Sum("Hive"));
        }

        // In the summer, with apple trees growing near its hive, the apiary's worker gathers the honey and carries it
        // to a warehouse.
        [Fact]
        public void BeekeeperStoresTheHoneyOfTheAppleTrees()
        {
            var apiary = BuyHive().Apiary;
            Assert.NotNull(Store());
            // The first of three places where NewField gives a field; First fails if all three
            // give null.
            Field field = new[] { 850f, 790f, 840f }.Select(x => Farm.NewField(new Vector3(x, 0, 850), 10, 10)).First(f => f != null);
            Game.Console("days 100");
            field.ShowModal();
            Game.Frames(5);
            Game.Console("sow appleseedlings");
            FarmHost.Host.Key("Escape");
            Hire();
            Open<ApiaryBuildingModal>(apiary).ButtonAutoAssignStaff();
            Assert.Single(apiary.AssignedStaff);
            Game.Console("timescale 4");
            // The finally puts the time scale back even when the wait fails, since the other tests
            // run in the same game.
            try
            {
                Assert.True(Game.RunUntil(() => LogisticManager.Instance.GetWarehouseAmount("Honey") > 0f, 600));
            }
            finally
            {
                Game.Console("timescale 1");
            }
            // Checked after the honey arrived, so the gathering ran at 10 degrees or more.
            Assert.True(SeasonsManager.Instance.CurrentTemperature >= 10f);
            // The worker is freed so that AutoFillStaff in other tests of the class can pick it.
            apiary.UnassignStaff(apiary.AssignedStaff[0]);
        }

        // A worker assigned to the shed fetches the food of the sliders' mix from a warehouse, feeds the cows and
        // carries their milk to a warehouse.
        [Fact]
        public void StaffFeedCowsByTheMixAndStoreTheMilk()
        {
            Assert.NotNull(Farm.Build("Warehouse", new Vector3(700, 0, 780)));
            var shed = (AnimalsBuilding)Farm.Build("Cowshed", new Vector3(690, 0, 740));
            Hire();
            for (int i = 0; i < 3; i++)
            {
                shed.SpawnAnimal(AgeStage.Adult);
            }
            Game.Console("supply Wheat 20");
            var modal = Open<AnimalsBuildingModal>(shed);
            // Waits until some worker can be picked, so AutoFillStaff has one to assign.
            Assert.True(Game.RunUntil(() => LogisticManager.Instance.Staff.Any(s => s.CanBePicked), 120), "no free staff");
            modal.AutoFillStaff();
            var workers = shed.AssignedStaff.ToList();
            Assert.NotEmpty(workers);
            modal.extendedToggles[1].GetComponent<Toggle>().isOn = true;
            // The first slider stays 0, so the mix is all of the second food.
            shed.FoodListItems[1].FoodSlider.value = 1f;
            Assert.Equal(new[] { 0f, 1f }, shed.FoodListItemsValue);
            Game.Console("timescale 4");
            try
            {
                Assert.True(Game.RunUntil(() => LogisticManager.Instance.GetWarehouseAmount("Milk") > 0f, 600));
            }
            finally
            {
                Game.Console("timescale 1");
            }
            // The warehouse keeps none of the 20 wheat supplied.
            Assert.Equal(0f, LogisticManager.Instance.GetWarehouseAmount("Wheat"));
            workers.ForEach(w => shed.UnassignStaff(w));
        }

        // Two workers assigned to the mill get the inputs of a two-product mix (flour 0.6 from wheat, chips 0.4 from
        // potatoes) brought in from a warehouse, one haul after the other, mill them, and carry both products to a
        // warehouse; every unit of input taken from the warehouse is in a batch made, the mill's progress or its stock.
        // The flour's kept stock, set in its production item, is left in the warehouse by the wheat's order.
        [Fact]
        public void MillGetsTheInputOfItsMixAndStoresTheProduct()
        {
            var mill = (ProductionBuilding)Farm.Build("Mill", new Vector3(800, 0, 850));
            Assert.NotNull(Store());
            // The cowshed nearest the mill. The cows' production at the end lists cowsheds nearest
            // first, and its checks read this one.
            var shed = LogisticManager.Instance.GetAllBuildings<AnimalsBuilding>().OrderBy(b => b.transform.position.XZDistance(mill.transform.position)).FirstOrDefault()
                ?? (AnimalsBuilding)Farm.Build("Cowshed", new Vector3(800, 0, 690));
            Assert.NotNull(shed);
            Hire();
            Hire();
            // Clearing first makes the warehouse amounts exactly the supplied ones, which the
            // accounting below relies on.
            Game.Console("clearresources");
            Game.Console("supply Wheat 110");
            Game.Console("supply Potatoes 100");
            // In the order of AvailableProductions: 110 wheat for flour, 100 potatoes for chips.
            var supplied = new[] { 110f, 100f };
            var productions = mill.AvailableProductions;
            // Batches already recorded for each product, so that only those made in this test are
            // counted.
            var batches = productions.Select(p => Batches(p.ResourceProduced)).ToArray();
            mill.ShowModal();
            Game.Frames(5);
            var modal = Game.Find<ProductionBuildingModal>();
            modal.AutoFillStaff();
            Game.Frames(5);
            var workers = mill.AssignedStaff.ToList();
            Assert.Equal(2, workers.Count);
            modal.RefreshProduction();
            // The flour's production turned on shows its kept stock: + + -, the field's end-edit; "take all" on, then off.
            var flour = mill.ProductionListItems[0];
            flour.ItemToggle.OnPointerClick(null);
            flour.ButtonMore.OnPointerClick(null);
            flour.ButtonMore.OnPointerClick(null);
            flour.ButtonLess.OnPointerClick(null);
            flour.TradeAmount.OnPointerClick(null);
            flour.TradeAmount.DeactivateInputField();
            // + + - leaves 1 as the flour's kept stock.
            Assert.Equal(1, productions[0].TakeAboveAmount);
            flour.ButtonInfy.OnPointerClick(null);
            Assert.True(productions[0].TakeAboveIsInfinity);
            flour.ButtonInfy.OnPointerClick(null);
            Assert.False(productions[0].TakeAboveIsInfinity);
            mill.ProductionListItems[0].FoodSlider.value = 0.6f;
            mill.ProductionListItems[1].FoodSlider.value = 0.4f;
            // Rounded to two decimals, since the slider values read back need not be exactly 0.6
            // and 0.4.
            Assert.Equal(new[] { 0.6f, 0.4f }, mill.ProductionListItemsValue.Select(v => Mathf.Round(v * 100f) / 100f));
            Game.Console("timescale 30");
            try
            {
                Assert.True(Game.RunUntil(() => LogisticManager.Instance.GetWarehouseAmount("Wheat") < 110f, 300), "no wheat ordered");
                // The wheat order leaves the kept stock of 1, so 109 of the 110 are taken.
                Assert.Equal(1f, LogisticManager.Instance.GetWarehouseAmount("Wheat"));
                Assert.True(Game.RunUntil(() => LogisticManager.Instance.GetWarehouseAmount("Flour") > 0f && LogisticManager.Instance.GetWarehouseAmount("Chips") > 0f, 600), "flour " + LogisticManager.Instance.GetWarehouseAmount("Flour") + ", chips " + LogisticManager.Instance.GetWarehouseAmount("Chips"));
                Assert.True(Game.RunUntil(() => !LogisticManager.Instance.Calls.OfType<TransportingInResourcesCall>().Any(), 300), "a haul stayed");
            }
            finally
            {
                Game.Console("timescale 1");
            }
            for (int i = 0; i < 2; i++)
            {
                var input = productions[i].ResourceNeeded;
                // Taken from the warehouse, e.g. 110 supplied less 1 left is 109.
                float taken = supplied[i] - LogisticManager.Instance.GetResourceAmount(input, false);
                // Input used by the batches made here, with the unfinished one counted by its
                // progress. At 2 per batch, 50 new batches and progress 0.5 give 101.
                float made = productions[i].ResourceAmountNeeded * (Batches(productions[i].ResourceProduced) - batches[i] + mill.ProgressProduction[i]);
                // Mill stock plus input used must equal what was taken, within 1. With 109 taken
                // and 101 used, the mill holds 7 to 9.
                Assert.InRange(mill.StoredResources.Amount(input) + made, taken - 1f, taken + 1f);
            }
            foreach (var worker in workers)
            {
                mill.UnassignStaff(worker);
            }

            // A production from cows (a mod's) lists the cowsheds, nearest first, with the cows each keeps: + + -, then
            // the field's end-edit.
            var cows = new Production2 { ResourceNeededName = "Cow", ResourceProducedName = "Flour", isOnRes = true };
            // The first cowshed listed is the nearest, the shed picked above.
            var kept = ProductionListItem.Instantiate(modal.CurrentProduction, cows, null, mill).GetComponentsInChildren<AnimalsBuildingsListItem>().First();
            kept.ButtonMore.OnPointerClick(null);
            kept.ButtonMore.OnPointerClick(null);
            kept.ButtonLess.OnPointerClick(null);
            Assert.Equal("1", kept.TradeAmount.text);
            kept.TradeAmount.OnPointerClick(null);
            kept.TradeAmount.DeactivateInputField();
            Assert.Equal(1, shed.TakeAboveAmount);
            kept.ButtonInfy.OnPointerClick(null);
            Assert.True(shed.TakeAboveIsInfinity);
            kept.ButtonInfy.OnPointerClick(null);
            Assert.False(shed.TakeAboveIsInfinity);
        }

        static int Batches(Resource product)
        {
            // The number of recorded batches of the product; 0 if it was never produced.
            return LogisticManager.Instance.ProducedResources.TryGetValue(product.DisplayName, out var history) ? history.Data.Count : 0;
        }

        // Shift-click on a stock line, a warehouse chosen, an amount moved.
        [Fact]
        public void StockMovesBetweenWarehouses()
        {
            var from = (WarehouseBuilding)Farm.Build("Warehouse", new Vector3(780, 0, 800));
            var to = (WarehouseBuilding)Farm.Build("Warehouse", new Vector3(740, 0, 800));
            Game.Console("supply Potatoes 200");
            var modal = Open<WarehouseBuildingModal>(from);
            var line = modal.GetComponentsInChildren<WarehouseListItem>().Single(item => item.Resource.Resource.DisplayName == "Potatoes");
            // Potatoes in both warehouses together; the move must keep this total.
            float total = from.StoredResources.Amount(line.Resource.Resource) + to.StoredResources.Amount(line.Resource.Resource);
            // Shift held during the click makes the stock line open the warehouse chooser.
            Input.PressKey(KeyCode.LeftShift);
            line.GetComponent<Button>().OnPointerClick(null);
            Input.ReleaseKey(KeyCode.LeftShift);
            Game.Frames(3);
            Game.Find<WarehouseChooserModal>().GetComponentsInChildren<WarehouseBuildingListItem>().Single(item => item.Warehouse == to).GetComponent<Button>().OnPointerClick(null);
            Game.Frames(3);
            var mover = Game.Find<ResourceMoverModal>();
            mover.AmountInput.text = "50";
            mover.OnMove();
            Assert.Equal(50f, to.StoredResources.Amount(line.Resource.Resource));
            Assert.Equal(total - 50f, from.StoredResources.Amount(line.Resource.Resource));
        }

        // The turbine's energy is sold at the month's end; an irrigation well covers a field in its range; an empty
        // garage slot opens the machine market.
        [Fact]
        public void UtilityBuildingsSellEnergyWaterFieldsAndOpenTheMarket()
        {
            var turbine = (WindTurbineBuilding)Farm.Build("WindTurbine", new Vector3(740, 0, 700));
            // 30 frames for the turbine to produce some energy.
            Game.Frames(30);
            Assert.True(turbine.kWh > 0f);
            var date = TimeManager.Instance.Date;
            // Days left to the first of next month, less 0.05. From 10 March at midnight that is
            // 22 - 0.05 = 21.95, which stops just before the month ends.
            Game.Console("days " + ((new System.DateTime(date.Year, date.Month, 1).AddMonths(1) - date).TotalDays - 0.05).ToString(System.Globalization.CultureInfo.InvariantCulture));
            float kWh = 0f;
            Assert.True(Game.RunUntil(() =>
            {
                // kWh keeps the last reading before the month changed, since the sale at the
                // change lowers the counter.
                if (TimeManager.Instance.Date.Month != date.Month)
                {
                    return true;
                }
                kWh = turbine.kWh;
                return false;
            }, 30));
            // Paid 0.53 per kWh of the last reading, with up to 60 more allowed: 1000 kWh gives
            // between 530 and 590.
            Assert.InRange(Sum("WindTurbineEnergy"), kWh * 0.53f, kWh * 0.53f + 60f);
            Assert.True(turbine.kWh < kWh);

            Field field = new[] { 800f, 760f, 820f }.Select(x => Farm.NewField(new Vector3(x, 0, 720), 20, 20)).First(f => f != null);
            // No irrigation in range until the well is built.
            Assert.False(field.HasIrrigationBuildingInRage);
            Assert.NotNull(Farm.Build("Irrigation", new Vector3(740, 0, 740)));
            Assert.True(field.HasIrrigationBuildingInRage);

            var garage = (GarageBuilding)Farm.Build("Garage", new Vector3(760, 0, 830));
            // The first slot not taken.
            var slot = Open<GarageModal>(garage).GetComponentsInChildren<ParkingListItem>().First(item => !item.Parking.IsTaken);
            slot.Click();
            Game.Frames(5);
            Assert.NotNull(Game.Find<MachinesMarketModal>());
        }
    }
}
