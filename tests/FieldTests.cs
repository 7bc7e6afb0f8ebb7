// Jobs E (fields and crops): started as the player starts them, checked on their result.
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Buildings;
using Assets.Scripts.Models;
using UnityEngine;
using Xunit;

namespace FarmManager.Tests
{
    // One farm for the class: the owner's house, four staff houses with six hired staff each, a warehouse.
    public class FarmFixture
    {
        public readonly StaffBuilding House;

        public FarmFixture()
        {
            Game.Start(false, "--seed", "1234");
            // The money pays for the buildings here and for the machines, seed and orders bought
            // by the tests.
            Game.Console("money 1000000");
            var owner = (OwnersBuilding)Farm.Build("OwnersHouse", new Vector3(700, 0, 790));
            House = (StaffBuilding)Farm.Build("StaffHouse", new Vector3(730, 0, 790));
            Assert.NotNull(Farm.Build("Warehouse", new Vector3(800, 0, 800)));
            var second = (StaffBuilding)Farm.Build("StaffHouse", new Vector3(760, 0, 790));
            var third = (StaffBuilding)Farm.Build("StaffHouse", new Vector3(760, 0, 760));
            var fourth = (StaffBuilding)Farm.Build("StaffHouse", new Vector3(730, 0, 760));
            // Farm.Build gives null where a building is refused, and the cast lets null through,
            // so all four houses are checked before anyone is hired into them.
            Assert.All(new[] { House, second, third, fourth }, Assert.NotNull);
            // 6 hires into each of 4 houses gives 24 staff, shared by every test in the class.
            for (int i = 0; i < 6; i++)
            {
                owner.Hire(StaffHeader.Randomize(), House);
                owner.Hire(StaffHeader.Randomize(), second);
                owner.Hire(StaffHeader.Randomize(), third);
                owner.Hire(StaffHeader.Randomize(), fourth);
            }
            // The frames let the hires and buildings settle before the first test runs.
            Game.Frames(20);
        }
    }

    /// <summary>
    /// xUnit builds one FarmFixture for every test in this class, so buildings, fields, machines,
    /// stock and calls carry over from test to test in an order that is not fixed. That is why each
    /// test lists its own field positions, and why Owned reuses machines already bought.
    /// </summary>
    public class FieldTests : IClassFixture<FarmFixture>
    {
        readonly FarmFixture farm;

        public FieldTests(FarmFixture farm)
        {
            this.farm = farm;
        }

        /// <summary>
        /// Opens the field's modal, presses one of its job buttons through the action, and returns
        /// the job window that button opened.
        /// </summary>
        static FieldActionModal OpenAction(Field field, System.Action<FieldModal> action)
        {
            field.ShowModal();
            Game.Frames(5);
            // Fields from earlier tests may still have their modals open, so the modal is matched
            // by its field.
            action(GameManager.UIModelView.OpenedModals.OfType<FieldModal>().First(m => m.Field == field));
            Game.Frames(5);
            return Game.Find<FieldActionModal>();
        }

        /// <summary>
        /// Chooses the named resource in the job window's resource picker.
        /// </summary>
        static void Pick(FieldActionModal modal, string resource)
        {
            // Clicking the picker's EmptyContainer opens the resource list; the list items get up
            // to 5 to appear before the matching one is clicked.
            SessionTests.Click(modal.GetComponentInChildren<ResourcePicker>(), "EmptyContainer");
            Game.RunUntil(() => Object.FindObjectsOfType<ResourceListItem>().Any(r => r.Resource.Resource.DisplayName == resource), 5);
            // The click is sent with no pointer event data.
            Object.FindObjectsOfType<ResourceListItem>().First(r => r.Resource.Resource.DisplayName == resource).GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
            Game.Frames(5);
        }

        // Plough by hand: the staff pickers filled, the job given to the logistic manager; the staff walk out, plough
        // the field position by position, go home to rest when tired, come back, and the field ends ploughed.
        [Fact]
        public void ManualPloughRunsUntilThePloughIsDone()
        {
            var field = AnyField(new Vector3(760, 0, 830), new Vector3(760, 0, 720), new Vector3(700, 0, 700));
            Assert.Equal(FieldState.None, field.State);
            var modal = OpenAction(field, m => m.Plowing());
            modal.AutoFillManual();
            Game.Frames(5);
            Assert.True(modal.DoJobBtn.interactable);
            modal.DoJob();
            Assert.Equal(FieldState.Plowing, field.State);
            // The unfiltered Single() needs this to be the only cultivating call in the manager.
            // The later tests that add cultivating calls pick theirs by field.
            var call = LogisticManager.Instance.Calls.OfType<CultivatingCall>().Single();
            Assert.True(call.Plow);
            var staff = call.StaffList.ToList();
            Assert.NotEmpty(staff);

            Game.Console("timescale 30");
            // Only x and z are tested: the staff's height is replaced by the bounds' centre
            // height, so a body standing above the ground still counts as on the field.
            Assert.True(Game.RunUntil(() => staff.Any(s => field.GetBounds().Contains(new Vector3(s.transform.position.x, field.GetBounds().center.y, s.transform.position.z))), 120f), "no staff reached the field");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Plowed, 600f), "field stayed " + field.State);
            // The call leaves the logistic manager once the field is ploughed.
            Assert.DoesNotContain(call, LogisticManager.Instance.Calls);
            Assert.True(Game.RunUntil(() => staff.All(s => s.IsHome), 120f), "staff not back home");
            Game.Console("timescale 1");
            // Once they are home again, the staff can be picked for other jobs.
            Assert.All(staff, s => Assert.True(s.CanBePicked));
        }

        // Ploughing with machines: a tractor and a plough bought into a new garage, picked on the automatic tab; the
        // driver takes the tractor out, hitches the plough, ploughs the field strip by strip, and both are parked again.
        [Fact]
        public void MachinePloughHitchedToATractorPloughsTheField()
        {
            Owned("Tractor");
            var plough = Owned("Plough");
            // When the first place is refused, a second one 5 units further along z is tried.
            var field = Farm.NewField(new Vector3(770, 0, 810), 30, 10) ?? Farm.NewField(new Vector3(770, 0, 815), 30, 10);
            StartWithMachines(field, m => m.Plowing(), null, BuyFromChooser);
            var call = LogisticManager.Instance.Calls.OfType<CultivatingWithMachinesCall>().Single();
            Assert.Same(plough, call.CultivatingMachine);
            var tractor = call.Vehicle;
            Game.Console("timescale 30");
            // The hitch is waited for before anything is checked on the field.
            Assert.True(Game.RunUntil(() => tractor.HasMachineAttached(plough), 300f), "plough not hitched");
            var bounds = field.GetBounds();
            Assert.True(Game.RunUntil(() => bounds.Contains(new Vector3(plough.transform.position.x, bounds.center.y, plough.transform.position.z)), 300f), "plough not on the field");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Plowed, 900f), "field stayed " + field.State);
            Assert.True(Game.RunUntil(() => tractor.IsParked && plough.IsParked, 300f), "machines not parked");
            Game.Console("timescale 1");
        }

        // Fertilising with machines: a fertiliser spreader hitched to the tractor, loaded from the warehouse's stock,
        // spreads it over the field; the field ends fertilised and the stock is used.
        [Fact]
        public void MachineFertiliserSpreaderFertilisesTheField()
        {
            Game.Console("supply Fertilizer 500");
            var fertilizer = GameManager.AllResources.First(r => r.DisplayName == "Fertilizer");
            // The stock is read after the supply, so the final comparison measures only what the
            // job used.
            float stock = LogisticManager.Instance.GetResourceAmount(fertilizer, false);
            Owned("Tractor");
            var spreader = Owned("FertilizerSpreader");
            StartWithMachines(MachineField(), m => m.Fertilize(), "Fertilizer");
            var call = LogisticManager.Instance.Calls.OfType<FertilizingWithMachinesCall>().Single();
            Assert.Same(spreader, call.FertilizingMachine);
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => call.Field.State == FieldState.Fertilized, 900f), "field stayed " + call.Field.State);
            Assert.True(Game.RunUntil(() => !LogisticManager.Instance.Calls.Contains(call), 300f), "the call stayed");
            Game.Console("timescale 1");
            Assert.True(LogisticManager.Instance.GetResourceAmount(fertilizer, false) < stock);
        }

        // Spraying with machines: a sprayer hitched to the tractor sprays herbicide from the warehouse over a weedy sown
        // field; the weeds go.
        [Fact]
        public void MachineSprayerClearsTheWeeds()
        {
            Game.Console("supply Herbicide 300");
            Owned("Tractor");
            var sprayer = Owned("Sprayer");
            var field = MachineField();
            OpenField(field);
            // The console's sow acts on the field whose modal OpenField left open.
            Game.Console("sow wheatseeds");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Growth, 60f), "not sown: " + field.State);
            // setsick gives the field weeds, which the spraying must clear.
            Game.Console("setsick");
            StartWithMachines(field, m => m.Spraying(), "Herbicide");
            var call = LogisticManager.Instance.Calls.OfType<SprayingWithMachinesCall>().Single();
            Assert.Same(sprayer, call.SprayingMachine);
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => !LogisticManager.Instance.Calls.Contains(call), 900f), "the call stayed, field " + field.State);
            Game.Console("timescale 1");
            Assert.False(field.HasHerbs);
        }

        // Sowing with machines: a seeder hitched to the tractor sows the field with seed from the warehouse; the field
        // ends growing and the seed stock is used.
        [Fact]
        public void MachineSeederSowsTheField()
        {
            Game.Console("supply WheatSeeds 500");
            var seeds = GameManager.AllResources.First(r => r.DisplayName == "WheatSeeds");
            float stock = LogisticManager.Instance.GetResourceAmount(seeds, false);
            Owned("Tractor");
            var seeder = Owned("Seeder");
            StartWithMachines(MachineField(), m => m.Sowing(), "WheatSeeds");
            var call = LogisticManager.Instance.Calls.OfType<SowingWithMachinesCall>().Single();
            Assert.Same(seeder, call.SowingMachine);
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => call.Field.State == FieldState.Growth, 900f), "field stayed " + call.Field.State);
            Assert.True(Game.RunUntil(() => !LogisticManager.Instance.Calls.Contains(call), 300f), "the call stayed");
            Game.Console("timescale 1");
            float used = stock - LogisticManager.Instance.GetResourceAmount(seeds, false);
            // The 0.01 allows for float rounding in the amount of seed taken from the warehouse.
            Assert.True(used >= call.Field.GetSeedResourceAmountForSowing(call.SeedResource) - 0.01f, "seed used " + used);
        }

        // Watering with machines: a watering tank hitched to the tractor drives over a sown field row by row; the
        // humidity goes up and the call ends.
        [Fact]
        public void MachineWateringTankWetsTheField()
        {
            Owned("Tractor");
            var tank = Owned("WateringTank");
            var field = MachineField();
            OpenField(field);
            Game.Console("sow wheatseeds");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Growth, 60f), "not sown: " + field.State);
            float humidity = field.Humidity;
            StartWithMachines(field, m => m.Watering());
            var call = LogisticManager.Instance.Calls.OfType<WateringWithMachinesCall>().Single();
            Assert.Same(tank, call.WateringMachine);
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => !LogisticManager.Instance.Calls.Contains(call), 900f), "the call stayed, field " + field.State);
            Game.Console("timescale 1");
            // The humidity must rise by more than 0.2, but the bar is capped at 0.8 so a wet field
            // can still pass. A start of 0.5 needs more than 0.7; a start of 0.7 needs more than
            // 0.8, not 0.9.
            Assert.True(field.Humidity > Mathf.Min(humidity + 0.2f, 0.8f), "humidity " + humidity + " -> " + field.Humidity);
        }

        // The farm's nth machine of that name, else one bought into a garage with room for it (a new one when none has).
        static Machine Owned(string name, int nth = 1)
        {
            Game.Console("timescale 10");
            // nth counts from 1. ElementAtOrDefault gives null when the farm has fewer than nth
            // machines of that name, so Owned("Tractor", 2) with one tractor buys a second.
            var owned = LogisticManager.Instance.Machines.Where(m => m.Name == name).ElementAtOrDefault(nth - 1);
            if (owned != null)
            {
                return owned;
            }
            var machine = GameManager.Machines.First(m => m.Name == name);
            // A garage with a free slot for this machine is reused. Otherwise the places are tried
            // in order, since Farm.Build gives null where it refuses, and First throws if all four
            // are refused.
            var garage = LogisticManager.Instance.GetAllBuildings<GarageBuilding>().FirstOrDefault(g => g.HasFreeSlot(machine))
                ?? new[] { new Vector3(700, 0, 820), new Vector3(670, 0, 790), new Vector3(800, 0, 770), new Vector3(670, 0, 760) }
                    .Select(p => (GarageBuilding)Farm.Build("Garage", p)).First(g => g != null);
            return MarketAndMachinesTests.Delivered(MarketAndMachinesTests.BuyMachine(name, garage, out _, out _));
        }

        // A 30 x 10 field, the least size for machines, at the first free of a few places, else of the area where one fits.
        static Field MachineField()
        {
            // Enumerable is lazy and First stops at the first non-null, so Farm.NewField is only
            // called on candidates up to the one it accepts, and no spare fields are placed. The
            // grid is 7 x 19 = 133 spots, x from 684 to 780 in steps of 16 and z from 680 to 860
            // in steps of 10, tried after the seven fixed places.
            var area = Enumerable.Range(0, 19).SelectMany(z => Enumerable.Range(0, 7).Select(x => new Vector3(684 + x * 16, 0, 680 + z * 10)));
            return new[] { new Vector3(770, 0, 690), new Vector3(700, 0, 860), new Vector3(684, 0, 680), new Vector3(748, 0, 860), new Vector3(716, 0, 740), new Vector3(684, 0, 704), new Vector3(748, 0, 716) }
                .Concat(area).Select(c => Farm.NewField(c, 30, 10)).First(f => f != null);
        }

        // The plough's picker opens the machine chooser, whose buy button opens the machines market on ploughs only.
        static void BuyFromChooser(FieldActionModal modal)
        {
            // The plough's picker is found by its machine's tag, and its pick button opens the
            // machine chooser.
            modal.GetComponentsInChildren<MachinePicker>().First(p => p.Value.MachineTag == "plough").pickButton.OnPointerClick(null);
            Game.Frames(5);
            var chooser = Game.Find<MachineChooserModal>();
            SessionTests.Click(chooser, "BuyButton");
            // The market gets 100 frames to fill its list before the items are read.
            Game.Frames(100);
            var market = Game.Find<MachinesMarketModal>();
            var items = market.GetComponentsInChildren<MachineListItem>();
            Assert.NotEmpty(items);
            Assert.All(items, i => Assert.Equal("plough", i.GetMachine().MachineTag));
            // The market is closed before the chooser that opened it, leaving the action modal to
            // start the job.
            market.Close();
            chooser.Close();
            Game.Frames(5);
        }

        // The job started on the automatic tab, its pickers auto-filled with the farm's machines (then the check, if any).
        static void StartWithMachines(Field field, System.Action<FieldModal> action, string resource = null, System.Action<FieldActionModal> check = null)
        {
            var modal = OpenAction(field, action);
            if (resource != null)
            {
                Pick(modal, resource);
            }
            // The automatic tab is switched on before AutoFillAuto, so the pickers fill with the
            // farm's machines rather than with staff.
            modal.AutomaticToggle.Toggle.isOn = true;
            modal.AutoFillAuto();
            Game.Frames(5);
            Assert.True(modal.DoJobBtn.interactable);
            // The check sees the pickers after they are auto-filled and before the job starts.
            check?.Invoke(modal);
            modal.DoJob();
        }

        // Harvesting wheat with machines: a combine with its header cuts the field, a tractor with a chest trailer takes
        // the grain from the combine's pipe to the warehouse.
        [Fact]
        public void MachineCombineHarvestsIntoTheWarehouse()
        {
            Owned("Tractor");
            var combine = Owned("CombineHarvester");
            Owned("Header");
            Owned("ChestTrailer");
            var field = FruitingField(MachineField(), "wheatseeds");
            var wheat = field.Resource.Plant.Product;
            float stock = LogisticManager.Instance.GetResourceAmount(wheat, false);
            StartWithMachines(field, m => m.Harvesting());
            var call = LogisticManager.Instance.Calls.OfType<HarvestingWithCombineHarvesterCall>().Single();
            Assert.Same(combine, call.CombineHarvester);
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Cut, 900f), "field stayed " + field.State);
            Assert.True(Game.RunUntil(() => LogisticManager.Instance.GetResourceAmount(wheat, false) > stock, 300f), "no wheat in the warehouse");
            Game.Console("timescale 1");
        }

        // Harvesting potatoes with machines: a tractor pulls the potato harvester over the field, a second tractor with a
        // chest trailer takes the potatoes to the warehouse.
        [Fact]
        public void MachinePotatoHarvesterFillsTheChestTrailer()
        {
            Owned("Tractor");
            // The potato harvester is pulled by one tractor and the chest trailer by the other, so
            // two are needed.
            Owned("Tractor", 2);
            var harvester = Owned("PotatoHarvester");
            var trailer = Owned("ChestTrailer");
            var field = FruitingField(MachineField(), "potatoseeds");
            var potatoes = field.Resource.Plant.Product;
            float stock = LogisticManager.Instance.GetResourceAmount(potatoes, false);
            StartWithMachines(field, m => m.Harvesting());
            var call = LogisticManager.Instance.Calls.OfType<HarvestingWithCombineHarvesterCall>().Single();
            Assert.Same(harvester, call.Machine);
            Assert.Same(trailer, call.ChestTrailer);
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Cut, 900f), "field stayed " + field.State);
            Assert.True(Game.RunUntil(() => LogisticManager.Instance.GetResourceAmount(potatoes, false) > stock, 300f), "no potatoes in the warehouse");
            Game.Console("timescale 1");
        }

        // Harvesting tomatoes with machines: pickers fill crates and tip them into a chest trailer, which a tractor takes
        // to the warehouse.
        [Fact]
        public void MachineChestTrailerTakesPickedTomatoesToTheWarehouse()
        {
            Owned("Tractor");
            var trailer = Owned("ChestTrailer");
            var field = FruitingField(MachineField(), "tomatoseeds");
            var tomatoes = field.Resource.Plant.Product;
            float stock = LogisticManager.Instance.GetResourceAmount(tomatoes, false);
            StartWithMachines(field, m => m.Harvesting());
            var call = LogisticManager.Instance.Calls.OfType<HarvestingWithChestTrailerAndKistenCall>().Single();
            Assert.Same(trailer, call.Machine);
            Assert.NotEmpty(call.HarvestingStaff);
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => !LogisticManager.Instance.Calls.Contains(call), 1800f), "the call stayed, field " + field.State);
            Game.Console("timescale 1");
            Assert.True(LogisticManager.Instance.GetResourceAmount(tomatoes, false) > stock, "no tomatoes in the warehouse");
        }

        // Interrupting a plough from the field modal: the question answered yes, the staff stop, the field goes back to its state before.
        [Fact]
        public void InterruptedPloughGivesTheFieldBack()
        {
            var field = AnyField(new Vector3(800, 0, 850), new Vector3(780, 0, 700), new Vector3(740, 0, 700));
            var fieldModal = StartManual(field, m => m.Plowing());
            // Other cultivating calls may be in the shared manager, so this one is picked by the
            // field it reports to.
            var call = LogisticManager.Instance.Calls.OfType<CultivatingCall>().Single(c => c.ListenerObject.GetMonoBehaviour() == field);
            // The worked field's modal shows its size and locks its buttons; the working panel's interrupt button is pressed.
            Assert.False(string.IsNullOrEmpty(fieldModal.Size.text));
            Assert.False(fieldModal.PlowBtn.interactable);
            Assert.False(fieldModal.HarvestBtn.interactable);
            fieldModal.FieldWorking.transform.Find("InterruptBtn").GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
            Game.Frames(5);
            // Its question (which closed the field's modal) answered No leaves the job; asked again and answered Yes, it interrupts it.
            SessionTests.Click(Game.Find<QuestionModal>(), "ButtonNo");
            Game.Frames(5);
            Assert.False(call.IsInterrupted);
            Assert.Null(Game.Find<QuestionModal>());
            // The question closed the field's modal, so it is opened again to reach the interrupt
            // button.
            SessionTests.Click(OpenField(field).FieldWorking.transform, "InterruptBtn");
            Game.Frames(5);
            SessionTests.Click(Game.Find<QuestionModal>(), "ButtonYes");
            Assert.True(call.IsInterrupted);
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => !LogisticManager.Instance.Calls.Contains(call), 120f), "the call stayed");
            Game.Console("timescale 1");
            // The field was new before the plough, so going back leaves it None.
            Assert.Equal(FieldState.None, field.State);
        }

        // Sowing by hand with seed in the warehouse: the staff fetch it, sow every plant (wheat, and potatoes whose 2 m
        // spacing is the size of a worker's cell) with the seed the job window announces, the field grows with the days.
        [Fact]
        public void ManualSowingFinishesAndTheCropGrows()
        {
            var wheat = ManualSowing("WheatSeeds", new Vector3(720, 0, 850), new Vector3(720, 0, 720), new Vector3(860, 0, 700));
            ManualSowing("PotatoSeeds", new Vector3(780, 0, 850), new Vector3(820, 0, 850), new Vector3(840, 0, 820));
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => wheat.Growth > 0f, 60f), "no growth");
            Game.Console("timescale 1");
        }

        /// <summary>
        /// Supplies the seed, sows a field from the given places by hand, and checks every plant is
        /// sown with about the announced amount of seed.
        /// </summary>
        static Field ManualSowing(string seedName, params Vector3[] centers)
        {
            Game.Console("supply " + seedName + " 500");
            var seeds = GameManager.AllResources.OfType<SeedResource>().First(r => r.DisplayName == seedName);
            float stock = LogisticManager.Instance.GetResourceAmount(seeds, false);
            var field = AnyField(centers);
            StartManual(field, m => m.Sowing(), seedName);
            Assert.Equal(FieldState.Seeding, field.State);
            float announced = field.GetSeedResourceAmountForSowing(seeds);
            // Single() needs the wheat call from the first ManualSowing call to be gone from the
            // manager before the potato sowing starts.
            var staff = LogisticManager.Instance.Calls.OfType<SowingCall>().Single().StaffList.ToList();
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Growth, 600f), "field stayed " + field.State);
            Assert.True(Game.RunUntil(() => staff.All(s => s.CanBePicked), 120f), "staff stayed busy");
            Game.Console("timescale 1");
            var plants = field.GetPlantGroups().SelectMany(g => g.Plants).ToList();
            Assert.True(plants.All(p => p.isSown), seedName + ": " + plants.Count(p => p.isSown) + " of " + plants.Count + " sown");
            // The seed a worker carries is a float: each worker may be left with a plant's share short by a rounding.
            Assert.InRange(stock - LogisticManager.Instance.GetResourceAmount(seeds, false), announced - staff.Count * announced / plants.Count - 0.01f, announced + 0.01f);
            return field;
        }

        // Harvesting by hand a fruiting field: the staff cut it and carry the crop to the warehouse.
        [Fact]
        public void ManualHarvestBringsTheCropToTheWarehouse()
        {
            var field = FruitingField(AnyField(new Vector3(780, 0, 740), new Vector3(820, 0, 740), new Vector3(820, 0, 700)), "wheatseeds");
            var wheat = field.Resource.Plant.Product;
            float stock = LogisticManager.Instance.GetResourceAmount(wheat, false);

            StartManual(field, m => m.Harvesting());
            Assert.Equal(FieldState.Harvesting, field.State);
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Cut, 900f), "field stayed " + field.State);
            Game.Console("timescale 1");
            Assert.True(LogisticManager.Instance.GetResourceAmount(wheat, false) > stock, "no crop in the warehouse");
        }

        // Fertilising by hand: fertiliser reserved from the warehouse, spread, the field ends fertilised.
        [Fact]
        public void ManualFertilisingUsesTheStock()
        {
            Game.Console("supply Fertilizer 500");
            var fertilizer = GameManager.AllResources.First(r => r.DisplayName == "Fertilizer");
            float stock = LogisticManager.Instance.GetResourceAmount(fertilizer, false);
            var field = AnyField(new Vector3(840, 0, 850), new Vector3(680, 0, 850), new Vector3(700, 0, 740));
            StartManual(field, m => m.Fertilize(), "Fertilizer");
            Assert.Equal(FieldState.Fertilizing, field.State);
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Fertilized, 600f), "field stayed " + field.State);
            Game.Console("timescale 1");
            Assert.True(LogisticManager.Instance.GetResourceAmount(fertilizer, false) < stock);
        }

        // Cultivating by hand (hoes) an empty field: the field ends cultivated, the call leaves the manager.
        [Fact]
        public void ManualCultivatingEndsCultivated()
        {
            var field = AnyField(new Vector3(740, 0, 700), new Vector3(860, 0, 700), new Vector3(680, 0, 690));
            StartManual(field, m => m.Cultivating());
            Assert.Equal(FieldState.Cultivating, field.State);
            var call = LogisticManager.Instance.Calls.OfType<CultivatingCall>().Single(c => c.ListenerObject.GetMonoBehaviour() == field);
            Assert.False(call.Plow);
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Cultivated, 600f), "field stayed " + field.State);
            Game.Console("timescale 1");
            Assert.DoesNotContain(call, LogisticManager.Instance.Calls);
        }

        // Watering by hand a growing field: refused while no well is in range; with an irrigation building the staff
        // fill their cans at it and water the field plant by plant until the humidity is up.
        [Fact]
        public void ManualWateringNeedsAWellAndWetsTheField()
        {
            var field = SownField(new Vector3(700, 0, 720), new Vector3(740, 0, 740), new Vector3(680, 0, 690));
            var modal = OpenAction(field, m => m.Watering());
            modal.AutoFillManual();
            Game.Frames(5);
            Assert.False(modal.DoJobBtn.interactable);
            Assert.NotNull(Farm.Build("Irrigation", new Vector3(700, 0, 760)));
            Game.Frames(5);
            Assert.True(modal.DoJobBtn.interactable);
            float humidity = field.Humidity;
            modal.DoJob();
            Game.Frames(5);
            Assert.Equal(FieldState.Watering, field.State);
            var call = LogisticManager.Instance.Calls.OfType<WateringCall>().Single(c => c.Field == field);
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Growth, 600f), "field stayed " + field.State);
            Game.Console("timescale 1");
            Assert.DoesNotContain(call, LogisticManager.Instance.Calls);
            Assert.True(field.Humidity > Mathf.Min(humidity + 0.2f, 0.8f), "humidity " + humidity + " -> " + field.Humidity);
        }

        // Spraying herbicide by hand on a weedy field: the staff take it from the warehouse and the weeds go.
        [Fact]
        public void ManualSprayingClearsTheWeeds()
        {
            Game.Console("supply Herbicide 100");
            var herbicide = GameManager.AllResources.First(r => r.DisplayName == "Herbicide");
            float stock = LogisticManager.Instance.GetResourceAmount(herbicide, false);
            var field = SownField(new Vector3(800, 0, 720), new Vector3(860, 0, 850), new Vector3(700, 0, 850));
            Game.Console("setsick");
            Assert.True(field.HasHerbs);
            StartManual(field, m => m.Spraying(), "Herbicide");
            Assert.Equal(FieldState.Spraying, field.State);
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Growth, 600f), "field stayed " + field.State);
            Game.Console("timescale 1");
            Assert.False(field.HasHerbs);
            Assert.True(LogisticManager.Instance.GetResourceAmount(herbicide, false) < stock);
        }

        // The console's field commands act on the field whose modal is open, as Console.cs says.
        [Fact]
        public void ConsoleFieldCommandsActOnTheOpenField()
        {
            var field = AnyField(new Vector3(840, 0, 720), new Vector3(680, 0, 820), new Vector3(840, 0, 780));
            OpenField(field);
            Game.Console("plow");
            // The console commands change the state at once with no frames run; only sowing is
            // waited for.
            Assert.Equal(FieldState.Plowed, field.State);
            Game.Console("cultivate");
            Assert.Equal(FieldState.Cultivated, field.State);
            Game.Console("fertilize 0.8");
            Assert.Equal(FieldState.Fertilized, field.State);
            // The third argument compares to 3 decimal places.
            Assert.Equal(0.8f, field.FertilizedQuality, 3);
            Game.Console("sow wheatseeds");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Growth, 60f), "not sown: " + field.State);
            Game.Console("water 0.9");
            Assert.Equal(0.9f, field.Humidity, 3);
            Game.Console("setgrow 0.5");
            Assert.Equal(0.5f, field.Growth, 3);
            Game.Console("setfruiting");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Fruiting, 60f), "not fruiting: " + field.State);
            Game.Console("overripe 0.7");
            Assert.Equal(0.7f, field.Overripe, 3);
            Game.Console("setsick");
            Assert.True(field.HasFungs && field.HasInsects && field.HasHerbs);
            Game.Console("cure");
            Assert.False(field.HasFungs || field.HasInsects || field.HasHerbs);
            // cure clears overripe as well as the three sicknesses.
            Assert.Equal(0f, field.Overripe);
        }

        // Hay by hand: grass sown and grown on the open field, scythed by hand (the scythe leaves hay), the hay raked into
        // piles, the piles carried to the warehouse.
        [Fact]
        public void HandMadeHayReachesTheWarehouse()
        {
            var field = new[] { new Vector3(850, 0, 690), new Vector3(745, 0, 685), new Vector3(800, 0, 685), new Vector3(690, 0, 860) }
                .Select(c => Farm.NewField(c, 20, 20)).First(f => f != null);
            FruitingField(field, "grassseeds");
            var grass = field.Resource.Plant.Product;
            float stock = LogisticManager.Instance.GetResourceAmount(grass, false);
            StartManual(field, m => m.Harvesting());
            Game.Console("timescale 30");
            Assert.True(Game.RunUntil(() => field.HayPiles.Count > 0, 900f), "no hay piles, field " + field.State);
            // Once the piles are carried away, the hand-made hay field ends as Simple.
            Assert.True(Game.RunUntil(() => field.State == FieldState.Simple, 900f), "field stayed " + field.State);
            Game.Console("timescale 1");
            Assert.Empty(field.HayPiles);
            Assert.True(LogisticManager.Instance.GetResourceAmount(grass, false) > stock, "no grass in the warehouse");
        }

        // Hay with machines: grass mown by the mower on the tractor (hay left lying), raked into piles by the rake (the
        // baling call's windrower), the piles rolled into bales by the round baler, the bales taken by the bale trailer to
        // the warehouse. Mown, and raked with its piles kept, the field is Cut, as the field modal's baler button needs;
        // baled, it is Bales, as its collect button needs. Each job starts from its button.
        [Fact]
        public void MachineHayIsMownBaledAndCollected()
        {
            Owned("Tractor");
            var mower = Owned("Mower");
            var rake = Owned("Rake");
            var trailer = Owned("BaleTrailer");
            var baler = Owned("RoundBaler");
            var field = FruitingField(MachineField(), "grassseeds");
            StartWithMachines(field, m => m.Harvesting());
            var mowing = LogisticManager.Instance.Calls.OfType<HarvestingWithMowerCall>().Single();
            Assert.Same(mower, mowing.Machine);
            // While it mows, the field's window lists the working staff.
            FieldModal window = null;
            // window is set inside the loop, so after the wait it holds the modal that last showed
            // a working item. Game.Exceptions collects anything thrown while the window is
            // reopened each time.
            Assert.Empty(Game.Exceptions(() => Game.RunUntil(() => (window = OpenField(field)).WorkingList.GetComponentInChildren<StaffWorkingListItem>() != null, 60f)));
            Assert.Same(mowing.Staff, window.WorkingList.GetComponentInChildren<StaffWorkingListItem>().Staff);
            Game.Console("timescale 30");
            // JobWorking turning false is what marks the end of each machine job on this field.
            Assert.True(Game.RunUntil(() => !field.JobWorking, 900f), "not mown: " + field.State);
            Assert.True(field.Hay.Count > 0 && field.State == FieldState.Cut, "no hay, field " + field.State);
            // The baler button opened on the automatic tab fills the baling call with the rake, so
            // this first baling job only rakes the hay into piles.
            StartWithMachines(field, m => m.BalerBtn.OnPointerClick(null));
            Assert.Same(rake, LogisticManager.Instance.Calls.OfType<BalingCall>().Single().Baler);
            Assert.True(Game.RunUntil(() => !field.JobWorking, 900f), "not raked: " + field.State);
            Assert.True(field.HayPiles.Count > 0 && field.State == FieldState.Cut, "no hay piles, field " + field.State);
            var modal = OpenAction(field, m => m.BalerBtn.OnPointerClick(null));
            modal.AutomaticToggle.Toggle.isOn = true;
            modal.AutoFillAuto();
            Game.Frames(5);
            // The picker that holds the rake is reopened, and the round baler is chosen in its
            // place for the second baling job.
            modal.GetComponentsInChildren<MachinePicker>().Single(p => p.Value == rake).ChooseMachine();
            Game.Frames(5);
            Game.Find<MachineChooserModal>().GetComponentsInChildren<MachineListItem>().Single(i => i.GetMachine() == baler).Click();
            Game.Frames(5);
            modal.DoJob();
            Assert.Same(baler, LogisticManager.Instance.Calls.OfType<BalingCall>().Single().Baler);
            Assert.True(Game.RunUntil(() => !field.JobWorking, 900f), "not baled: " + field.State);
            Assert.True(field.Bales.Count > 0, "no bales, field " + field.State);
            Assert.Empty(field.HayPiles);
            // The resource counted in the warehouse for hay is the bale's resource.
            var hay = GameManager.Bale.Resource;
            float stock = LogisticManager.Instance.GetResourceAmount(hay, false);
            StartWithMachines(field, m => m.CollectingBalesBtn.OnPointerClick(null));
            Assert.Same(trailer, LogisticManager.Instance.Calls.OfType<CollectingBalesCall>().Single().Trailer);
            Assert.True(Game.RunUntil(() => !LogisticManager.Instance.Calls.OfType<CollectingBalesCall>().Any(), 900f), "not collected: " + field.State);
            Game.Console("timescale 1");
            Assert.Empty(field.Bales);
            Assert.Empty(field.HayPiles);
            // Once the bales are collected the field stays in Bales, with no bales and no piles
            // left.
            Assert.Equal(FieldState.Bales, field.State);
            Assert.True(LogisticManager.Instance.GetResourceAmount(hay, false) > stock, "no hay in the warehouse");
        }

        // A field sown at once by the console's sow command, its modal left open.
        static Field SownField(params Vector3[] centers)
        {
            var field = AnyField(centers);
            OpenField(field);
            Game.Console("sow wheatseeds");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Growth, 60f), "not sown: " + field.State);
            return field;
        }

        // The field sown at once by the console's sow command and brought to fruiting by setfruiting, its modal left open.
        static Field FruitingField(Field field, string seed)
        {
            OpenField(field);
            Game.Console("sow " + seed);
            Assert.True(Game.RunUntil(() => field.State == FieldState.Growth, 60f), "not sown: " + field.State);
            Game.Console("setfruiting");
            Assert.True(Game.RunUntil(() => field.State == FieldState.Fruiting, 60f), "not fruiting: " + field.State);
            return field;
        }

        // A 10 x 10 field at the first of the places where the field tool accepts one.
        static Field AnyField(params Vector3[] centers)
        {
            foreach (var center in centers)
            {
                var field = Farm.NewField(center, 10, 10);
                if (field != null)
                {
                    return field;
                }
            }
            // Assert.Fail throws, so the return below is never reached.
            Assert.Fail("no field placed");
            return null;
        }

        /// <summary>
        /// Starts the job by hand with auto-filled staff pickers, and returns the field's modal for
        /// the checks that follow.
        /// </summary>
        static FieldModal StartManual(Field field, System.Action<FieldModal> action, string resource = null)
        {
            var modal = OpenAction(field, action);
            if (resource != null)
            {
                Pick(modal, resource);
            }
            modal.AutoFillManual();
            Game.Frames(5);
            Assert.True(modal.DoJobBtn.interactable);
            modal.DoJob();
            Game.Frames(5);
            // The field modal may be closed after DoJob, so it is opened again when it is not
            // found.
            return GameManager.UIModelView.OpenedModals.OfType<FieldModal>().FirstOrDefault(m => m.Field == field) ?? OpenField(field);
        }

        /// <summary>
        /// Opens the field's modal and returns it; the console's field commands act on this field.
        /// </summary>
        static FieldModal OpenField(Field field)
        {
            field.ShowModal();
            Game.Frames(5);
            return GameManager.UIModelView.OpenedModals.OfType<FieldModal>().First(m => m.Field == field);
        }

        /// <summary>
        /// Sowing tomatoes without seed: the job cannot start and buy-more is shown; buying takes
        /// cash and raises the amount ordered.
        /// </summary>
        [Fact]
        public void SowingWaitsForSeedAndBuyMoreOrdersIt()
        {
            var field = AnyField(new Vector3(720, 0, 830), new Vector3(680, 0, 720), new Vector3(680, 0, 690));
            var modal = OpenAction(field, m => m.Sowing());
            Pick(modal, "TomatoSeeds");
            modal.AutoFillManual();
            Game.Frames(5);
            Assert.False(modal.DoJobBtn.interactable);
            // No tomato seed is supplied here, so the sowing cannot start and the buy-more panel
            // is shown instead.
            Assert.True(modal.BuyMoreContent.gameObject.activeSelf);
            var seeds = GameManager.AllResources.First(r => r.DisplayName == "TomatoSeeds");
            // The second argument true gives the amount the order must raise, while false is used
            // elsewhere for the stock in the warehouse.
            float ordered = LogisticManager.Instance.GetResourceAmount(seeds, true);
            float cash = Wallet.Instance.Cash;
            modal.BuyMore();
            Game.Frames(5);
            Assert.True(Wallet.Instance.Cash < cash);
            Assert.True(LogisticManager.Instance.GetResourceAmount(seeds, true) > ordered);
        }
    }
}
