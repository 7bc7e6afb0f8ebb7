// Jobs J (contracts, mods, developer console): free games booted with small mods in the mods folder.
using System;
using System.IO;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Contracts;
using Assets.Scripts.Buildings;
using Assets.Scripts.Loans;
using Assets.Scripts.Tasks;
using Assets.Scripts.Models;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace FarmManager.Tests
{
    public class ModdedGame
    {
        public const string Grain = "Testgrainmod";

        public ModdedGame()
        {
            byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
            // The same image bytes serve as all five sprites of the grain: main, young, harvest,
            // overriped and icon.
            var files = new[] { "main", "young", "harvest", "overriped", "icon" }.Select(n => (Grain + "_" + n + ".png", png));
            // The values in this .ini are the ones GrainModFromTheModsFolderIsASeed checks: a
            // GrowingTime of 3 and a base price of 7.5.
            StartWith(files.Append((Grain + ".ini", System.Text.Encoding.UTF8.GetBytes("[Resource]\nName=" + Grain + "\nStorage=Seeds\n[Grain]\n[Plant]\nGrowingTime=3\n[Market]\nInitBasePrice=7.5\n"))).ToArray());
        }

        // The mods folder is read once, at the start of a free game: the mods are there for the boot only.
        public static void StartWith(params (string Name, byte[] Content)[] mods)
        {
            // All paths are built before the try, so the finally deletes every file even if a
            // write throws partway through.
            string[] files = mods.Select(m => Path.Combine(Application.streamingAssetsPath, "mods", m.Name)).ToArray();
            try
            {
                for (int i = 0; i < files.Length; i++)
                {
                    // Each mod pairs with its path by index, so the two arrays must stay the same
                    // length and in the same order.
                    File.WriteAllBytes(files[i], mods[i].Content);
                }
                // The files exist only while this call runs. The finally removes them, so a later
                // boot by another fixture does not load these mods.
                Game.Start();
            }
            finally
            {
                foreach (string file in files)
                {
                    // This delete runs even if Start throws. File.Delete does not throw for a file
                    // that was never written.
                    File.Delete(file);
                }
            }
        }
    }

    // A free game booted with an asset-bundle mod: a plant with its crop and seeds, a warehouse and a trailer. (Not with
    // the grain mod: its seed's plant has no crop, and the mods' loading reads every seed's crop.)
    public class BundleModdedGame
    {
        public BundleModdedGame()
        {
            // The mod is one file named "testmod", with no extension, whose content is this JSON
            // asset list.
            ModdedGame.StartWith(("testmod", System.Text.Encoding.UTF8.GetBytes("""
                {"assets":[
                {"name":"TestmodPlant","components":[{"type":"PlantMod","fields":{"ProductResource":"Testmodcorn","GrowingTime":4}}]},
                {"name":"TestmodCorn","components":[{"type":"ResourceMod","fields":{"Name":"Testmodcorn","ResourceModType":"FoliageResources","StorageType":"Creals","InitialBasePrice":2}}]},
                {"name":"TestmodSeeds","components":[{"type":"ResourceMod","fields":{"Name":"Testmodseeds","ResourceModType":"SeedResources","Plant":"TestmodPlant","InitialBasePrice":3}}]},
                {"name":"TestmodShed","components":[{"type":"BuildingMod","fields":{"Type":"Warehouse","Name":"Testmodshed","Price":1000,"BuildingSize":"S","ResourceTypes":["Creals"],"Capacity":100}},{"type":"BoxCollider"}]},
                {"name":"TestmodTrailer","components":[{"type":"MachineMod","fields":{"Name":"Testmodtrailer","Type":"Trailers","Price":1000,"Size":"S"}}]}]}
                """)));
        }
    }

    public class BundleModTests : IClassFixture<BundleModdedGame>
    {
        // An asset-bundle mod in the mods folder adds its crop and seeds, its warehouse to the build list and its trailer to the machines market.
        [Fact]
        public void BundleModFromTheModsFolderAddsItsResourcesBuildingAndMachine()
        {
            // Single fails if the seed is missing or registered twice.
            SeedResource seed = GameManager.SeedResources.Single(s => s.DisplayName == "Testmodseeds");
            Assert.Equal(4, seed.Plant.GrowingTime);
            // Same, not Equal: the plant's product must be the very crop object that the mod
            // registered.
            Assert.Same(GameManager.FoliageResources.Single(r => r.DisplayName == "Testmodcorn"), seed.Plant.Product);
            Assert.Equal(100, Assert.IsType<WarehouseBuilding>(GameManager.Buildings.Single(b => b.Name == "Testmodshed")).Capacity);
            // The trailer counts only if it appears under the machine type named in the mod,
            // "Trailers".
            Assert.Contains(MarketManager.Instance.Machines, m => m.Machine.Name == "Testmodtrailer" && m.Machine.Type.Name == "Trailers");
        }
    }

    public class ContractsAndConsoleTests : IClassFixture<ModdedGame>
    {
        [Fact]
        public void ContractsOfEveryKindAreTakenPaidOnFulfilmentAndCancelledPastTheirDeadline()
        {
            var manager = ContractsManager.Instance;
            // The console's "contract <n>" draws the random contract of kind n; 1 (buy machine) needs a garage, 10 (train) staff.
            foreach (int kind in new[] { 0, 2, 3, 4, 5, 6, 7, 8, 9 })
            {
                Game.Console("contract " + kind);
            }
            var kinds = new[] { typeof(BuildContract), typeof(CreateAFieldContract), typeof(CutContract), typeof(GrowAnimalContract), typeof(HireAStaffContract), typeof(SellAnimalContract), typeof(SowingContract), typeof(TakeALoanContract), typeof(TakeAnimalResourceContract) };
            // Every drawn kind must be active and have a deadline, or the cancellation check below
            // would prove nothing.
            Assert.All(kinds, kind => Assert.Contains(manager.ContractsActive, c => c.GetType() == kind && c.Status == ContractStatus.Active && c.Deadline.HasValue));

            // Taking a loan fulfils the loan contract: the loan and the reward are paid.
            var contract = manager.ContractsActive.OfType<TakeALoanContract>().Single();
            // Any available loan will do, since the contract asks only that a loan be taken.
            Loan loan = GameManager.Wallet.AllAvailableLoans.First();
            float cash = Wallet.Instance.Cash;
            GameManager.UIModelView.OnTakeLoan(loan);
            Assert.Equal(ContractStatus.Success, contract.Status);
            Assert.Contains(contract, manager.ContractsEnded);
            // The cash must rise by the loan plus the reward, within a tolerance of 1.
            Assert.Equal(cash + loan.Amount + contract.MoneyReward, Wallet.Instance.Cash, 1f);

            // Past their deadline (at most 90 days ahead) the others are cancelled unpaid.
            var others = manager.ContractsActive.ToList();
            cash = Wallet.Instance.Cash;
            // 100 days is past the longest deadline of 90 days, so every other contract has
            // expired.
            Game.Console("days 100");
            Assert.All(others, c => Assert.Equal(ContractStatus.Failed, c.Status));
            Assert.DoesNotContain(manager.ContractsActive, c => others.Contains(c));
            // The check is only that nothing was added. No reward is paid for a failed contract.
            Assert.True(Wallet.Instance.Cash <= cash);
        }

        [Fact]
        public void GrainModFromTheModsFolderIsASeed()
        {
            SeedResource seed = GameManager.SeedResources.Single(s => s.DisplayName == ModdedGame.Grain);
            Assert.Equal(7.5f, seed.InitialBasePrice);
            Assert.Equal(3, seed.Plant.GrowingTime);
            Assert.Equal(PlantType.Grain, seed.Plant.Type);
            Assert.NotNull(seed.Sprite);
        }

        [Fact]
        public void ConsoleCommandsChangeTheGameAndMistakesDoNotBreakIt()
        {
            float cash = Wallet.Instance.Cash;
            Game.Console("money 1234");
            Assert.Equal(cash + 1234f, Wallet.Instance.Cash, 1f);

            DateTime date = TimeManager.Instance.Date;
            Game.Console("days 3");
            // The range allows up to one extra day, since the date can carry over from the time of
            // day.
            Assert.InRange((TimeManager.Instance.Date - date).TotalDays, 3, 4);

            Game.Console("listseeds");
            // The list writes each seed name in lower case on its own line.
            Assert.Contains("\n" + GameManager.SeedResources.First().DisplayName.ToLower(), Game.ConsoleText);

            Game.Console("buildimmediate 1");
            Assert.True(Building.BuildImmediateStatic);
            Game.Console("buildimmediate 0");
            Assert.False(Building.BuildImmediateStatic);

            Game.Console("setweather Rainy");
            Assert.Equal(WeatherType.Rainy, SeasonsManager.Instance.GetWeather());

            // "history <n>" sells n grants of 0..n-1: a sale of nothing is not written.
            cash = Wallet.Instance.Cash;
            Game.Console("history 3");
            // With n = 3 the grants are 0, 1 and 2. The sale of 0 is not written, which leaves 2
            // entries, and the cash rises by 0 + 1 + 2 = 3.
            Assert.Equal(2, Wallet.Instance.GetHistory().Count(h => h.Name == "TreeGrants"));
            Assert.Equal(cash + 3f, Wallet.Instance.Cash, 1f);
            Game.Console("clearhistory");
            Assert.Empty(Wallet.Instance.GetHistory());

            // "contract_random": a contract on the next day (a second one of a kind already taken is dropped: try again).
            int contracts = ContractsManager.Instance.ContractsActive.Count;
            // The loop stops at the first new contract and gives up after 5 tries.
            for (int i = 0; i < 5 && ContractsManager.Instance.ContractsActive.Count == contracts; i++)
            {
                Game.Console("contract_random");
                // contract_random must clear the wait, so the draw can come on the next day.
                Assert.Equal(0, ContractsManager.Instance.NewContractWaitDays);
                Game.Console("days 1");
            }
            Assert.True(ContractsManager.Instance.ContractsActive.Count > contracts);

            float scale = Time.timeScale;
            Game.Console("timescale 2");
            Assert.Equal(2f, Time.timeScale);
            // The scale is restored so the frames of later tests run at their usual speed.
            Time.timeScale = scale;

            // The seed and the command list shown; the time of day, the hours' speed, the frame rate, the smallest field set.
            Game.Console("showseed");
            Assert.EndsWith("\n" + TerrainGrid.Instance.Seed, Game.ConsoleText);
            Game.Console("list");
            // The list must end with these two commands.
            Assert.EndsWith("\nsetframe {x}\nprerenovate", Game.ConsoleText);
            Game.Console("time 06:30:00");
            Assert.Equal(6, SeasonsManager.Instance.TimeOfDay.Hours);
            float hours = TimeManager.HoursMultiplier;
            Game.Console("daysspeed 0.8");
            Assert.Equal(0.8f, TimeManager.HoursMultiplier);
            // The hours' speed is restored, as the time scale was above.
            TimeManager.HoursMultiplier = hours;
            Game.Console("setframe 30");
            Assert.Equal(30, Application.targetFrameRate);
            Game.Console("fieldsize 20");
            Assert.Equal(20, ActionsMenu.MinFieldSize);
            // The smallest field size goes back to 10 for later fields, such as the 20 by 20 field
            // in MiniTasksTests.
            ActionsMenu.MinFieldSize = 10;

            // The camera put back where it started, wherever it is moved.
            Game.Console("resetcam");
            var camera = GameManager.CameraController.transform;
            Vector3 start = camera.position;
            camera.position += new Vector3(50f, 0f, 50f);
            Game.Console("resetcam");
            Assert.True(Vector3.Distance(start, camera.position) < 1f);

            // Mistakes: an unknown resource, a missing argument; the console answers and goes on.
            Game.Console("addresource nosuchthing 5");
            Assert.Contains("Could not find a resource of name: nosuchthing", Game.ConsoleText);
            date = TimeManager.Instance.Date;
            Game.Console("days");
            // With no argument, "days" must not move the date by a whole day.
            Assert.True((TimeManager.Instance.Date - date).TotalDays < 1);
            // A line whose command throws is logged, and the next line still acts.
            Game.Console("setweather Fog");
            cash = Wallet.Instance.Cash;
            Game.Console("money");
            // With no argument, "money" adds 10000.
            Assert.Equal(cash + 10000f, Wallet.Instance.Cash, 1f);

            // "campaignnext" in a free game (its one step) wins the scenario: the win modal shows, once. (Closed here:
            // its "continue" would put a new scenario in, whose Awake the old one's OnDestroy then undoes.)
            Game.Console("campaignnext");
            // Single: the first step shows exactly one win modal.
            var win = Assert.Single(UnityEngine.Object.FindObjectsOfType<ScenerioWinModal>());
            win.Close();
            Game.Console("campaignnext");
            // After the win, a second "campaignnext" must not show the modal again.
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ScenerioWinModal>());

            // "tutorial <n>" shows that part's tutorial once the welcome tutorial is closed (one shows at a time).
            Assert.True(Game.RunUntil(() => Game.Find<TutorialCampaign>() != null, 20f));
            Game.Console("tutorial 4");
            // Still one tutorial: while the welcome tutorial is open, "tutorial 4" adds none.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<TutorialCampaign>());
            Game.Find<TutorialCampaign>().OnButtonCancel();
            // Two frames let the cancelled tutorial leave before part 4 is asked for again.
            Game.Frames(2);
            Game.Console("tutorial 4");
            var tutorial = Game.Find<TutorialCampaign>();
            // Part 4 is the animals window's tutorial, which this checks by the translated intro
            // text in its header.
            Assert.Equal(I2.Loc.LocalizationManager.GetTermTranslation("TUTORIAL.AnimalsWindowUI.Intro"), tutorial.headerDescription.GetComponent<Text>().text);
            tutorial.OnButtonCancel();
            Game.Frames(2);
            Assert.False(TutorialCampaign.isActive);

            // "exit" hides the console that the back quote key showed.
            FarmHost.Host.Key("BackQuote");
            Assert.True(Assets.Scripts.Console.IsVisible);
            Game.Console("exit");
            Assert.False(Assets.Scripts.Console.IsVisible);
        }
    }

    // A farm with an owners house, a staff house and one hired staff (hiring fulfils a hire contract).
    public class HiredFarm
    {
        public Staff Staff;
        public OwnersBuilding House;

        public HiredFarm()
        {
            Game.Start();
            // Both houses stand inside the owned plot (x, z 668..867) and clear of the master road
            // at z = 768.
            House = (OwnersBuilding)Farm.Build("OwnersHouse", new Vector3(700, 0, 740));
            var staffHouse = (StaffBuilding)Farm.Build("StaffHouse", new Vector3(780, 0, 740));
            Assert.NotNull(House);
            Assert.NotNull(staffHouse);
            // Kind 5 is the hire contract. Taking it here lets the hire below fulfil it.
            Game.Console("contract 5");
            var hire = ContractsManager.Instance.ContractsActive.OfType<HireAStaffContract>().Single();
            House.Hire(StaffHeader.Randomize(), staffHouse);
            Assert.Equal(ContractStatus.Success, hire.Status);
            // The staff appears in the logistics list only after some frames, so this waits up to
            // 30 s.
            Assert.True(Game.RunUntil(() => LogisticManager.Instance.Staff.Count > 0, 30f));
            Staff = LogisticManager.Instance.Staff.Single();
        }
    }

    public class MiniTasksTests : IClassFixture<HiredFarm>
    {
        readonly HiredFarm farm;

        public MiniTasksTests(HiredFarm farm)
        {
            this.farm = farm;
        }

        // The console's deliver task for the staff of the open staff modal, finished from the modal: the hand-over pays
        // the "DeliveryPackage" reward; the success panel shows. With no task left, the manager draws one within its
        // days. Birds are set on the open field and scared off it.
        [Fact]
        public void TasksAreFinishedAndRewardedAndTheManagerDrawsOne()
        {
            Staff staff = farm.Staff;
            staff.ShowModal();
            // Five frames let the staff modal finish opening before its buttons are read.
            Game.Frames(5);
            StaffModal modal = Game.Find<StaffModal>();
            Game.Console("task deliver");
            var deliver = TaskManager.Instance.CurrentTasks.OfType<DeliverStaffTask>().Single();
            Assert.Equal(staff, deliver.Staff);
            Assert.True(staff.HasDeliveryPackage);
            float cash = Wallet.Instance.Cash;
            modal.Delivery.GetComponent<Button>().onClick.Invoke();
            Assert.True(Game.RunUntil(() => TaskManager.Instance.CurrentTasks.Count == 0, 5f));
            Assert.False(staff.HasDeliveryPackage);
            float reward = Wallet.Instance.GetHistory().Single(h => h.Name == "DeliveryPackage").Amount;
            // The reward must be a single entry between 50 and 250.
            Assert.InRange(reward, 50f, 250f);
            // At least the reward: a contract for training staff may pay in the same frames.
            Assert.True(Wallet.Instance.Cash >= cash + reward - 1f);
            Assert.NotNull(Game.Find<SuccessPanel>());
            modal.Close();

            // At 200 times speed, the manager's wait of several days passes within the 90 s limit.
            // The scale is then set back to 1.
            Time.timeScale = 200f;
            Assert.True(Game.RunUntil(() => TaskManager.Instance.CurrentTasks.Count > 0, 90f));
            Time.timeScale = 1f;
            // Single: the manager draws exactly one task at a time.
            MiniTask drawn = TaskManager.Instance.CurrentTasks.Single();
            Assert.True(drawn is DeliverStaffTask || drawn is TrainStaffTask);

            // Birds come to the open field: they fly in (they do not land: the stand-in has no bird controller's
            // transitions), and clicks on the marked ones scare them off; the task ends done.
            Field field = Farm.NewField(new Vector3(740, 0, 720), 20, 20);
            Assert.NotNull(field);
            field.ShowModal();
            Game.Frames(5);
            Game.Console("task bird");
            Assert.Contains(TaskManager.Instance.CurrentTasks, t => t is BirdsOnFieldTask b && b.field == field);
            Assert.True(field.birdsOnField);
            Assert.NotEmpty(field.GetComponentsInChildren<ExternalBird>());
            var birds = TaskManager.Instance.CurrentTasks.OfType<BirdsOnFieldTask>().Single();
            Func<ExternalBird[]> marked = () => field.GetComponentsInChildren<ExternalBird>().Where(b => b.GetComponentInChildren<cakeslice.Outline>() != null).ToArray();
            // With the camera on the field, a click on the field's collider scares the birds within 3 m of the hit (9 m of
            // one outside the field): on its top face over the bird, or over the edge next to it.
            GameManager.CameraController.MoveCamera(field.transform.position);
            Game.Frames(60);
            float top = field.GetComponent<BoxCollider>().bounds.max.y;
            // The point is clamped 0.5 inside the field at the collider's top height, so the
            // click's ray lands on the field and not on its edge. For example, x = 752 becomes
            // 749.5.
            Func<Vector3, Vector3> onField = p => new Vector3(Mathf.Clamp(p.x, field.Bounds.min.x + 0.5f, field.Bounds.max.x - 0.5f), top, Mathf.Clamp(p.z, field.Bounds.min.z + 0.5f, field.Bounds.max.z - 0.5f));
            // The loop is bounded at 600 rounds, so birds that never come near enough fail the
            // assert below instead of hanging the test.
            for (int i = 0; i < 600 && marked().Length > 0; i++)
            {
                // Only birds within 8 m of their clamped point are clicked. That stays under the 9
                // m reach for a bird outside the field.
                ExternalBird bird = marked().FirstOrDefault(b => Extensions.XZDistance(b.transform.position, onField(b.transform.position)) < 8f);
                if (bird == null)
                {
                    Game.Frames(5);
                    continue;
                }
                Input.mousePosition = Camera.main.WorldToScreenPoint(onField(bird.transform.position));
                Game.Frames(1);
                Input.PressMouseButton(0);
                Game.Frames(1);
                Input.ReleaseMouseButton(0);
                Game.Frames(1);
            }
            Assert.False(field.birdsOnField, field.birdsOnFieldCurrentTask + " birds left");
            Assert.True(Game.RunUntil(() => !TaskManager.Instance.CurrentTasks.Contains(birds), 5f));
            Assert.False(birds.IsFailed);
        }

        // The training task, as the task manager gives it: to a staff with an ability under 1 (new staff have one or two
        // abilities of 0..1 in fifths; if the hired one has none under 1, an applicant with one is hired). Training that
        // ability from the staff modal's row is free and finishes the task.
        [Fact]
        public void TrainingTaskMakesItsTrainingFreeAndEndsOnIt()
        {
            // Season and external staff are not given the task, so they are skipped.
            Func<Staff> trainable = () => LogisticManager.Instance.Staff.FirstOrDefault(s => !s.IsSeason && !s.ExternalStaff && s.Abilities.Any(a => a.Value < 1f));
            if (trainable() == null)
            {
                StaffHeader header;
                // Applicants are redrawn until one has an ability under 1, which gives the task an
                // ability to train.
                do { header = StaffHeader.Randomize(); } while (!header.Abilities.Values.Any(v => v < 1f));
                farm.House.Hire(header);
                Assert.True(Game.RunUntil(() => trainable() != null, 30f));
            }
            Staff staff = trainable();
            staff.ShowModal();
            Game.Frames(5);
            Game.Console("task train");
            var train = TaskManager.Instance.CurrentTasks.OfType<TrainStaffTask>().Single();
            Assert.Equal(staff, train.Staff);
            float level = staff.Abilities[train.AbilityToTrain];
            // The task trains the staff's lowest ability.
            Assert.Equal(staff.Abilities.Values.Min(), level);
            float cash = Wallet.Instance.Cash;
            var row = Game.Find<StaffModal>().AbilitiesContainer.GetComponentsInChildren<AbilitiesListItem>().Single(i => i.Name.text == train.AbilityToTrain.LocalizedName);
            row.PriceText.transform.parent.GetComponent<Button>().onClick.Invoke();
            // One training adds 0.2, capped at 1, checked to three digits. For example, 0.8
            // becomes 1 and 0.4 becomes 0.6.
            Assert.Equal(Math.Min(level + 0.2f, 1f), staff.Abilities[train.AbilityToTrain], 3);
            // The training is free: the cash may fall only by rounding.
            Assert.True(Wallet.Instance.Cash >= cash - 0.01f);
            Assert.True(Game.RunUntil(() => !TaskManager.Instance.CurrentTasks.Contains(train), 5f));
            Assert.NotNull(Game.Find<SuccessPanel>());
            Modal.CloseAll();
            Game.Frames(2);
        }

        // A contract rejected from the owners house's contracts tab.
        [Fact]
        public void ContractIsRejectedFromTheOwnersHouseList()
        {
            Game.Console("contract 7");
            // Last picks the sowing contract just drawn, in case an earlier test left another one.
            var sowing = ContractsManager.Instance.ContractsActive.OfType<SowingContract>().Last();
            GameManager.UIModelView.ShowOwnersBuildingView(OwnersBuildingModal.ContractsView);
            // The list shows the active contracts in their order, each with its reject button (the template Child0 aside).
            OwnersBuildingModal modal = null;
            ContractListItem[] items = null;
            Assert.True(Game.RunUntil(() => (modal = Game.Find<OwnersBuildingModal>()) != null
                && (items = modal.Contracts.GetComponentsInChildren<ContractListItem>().Where(i => i.RejectButton.activeSelf && i.name != "Child0").ToArray()).Length == ContractsManager.Instance.ContractsActive.Count, 10f));
            // The rows follow the order of ContractsActive, so the contract's index selects its
            // row.
            items[ContractsManager.Instance.ContractsActive.IndexOf(sowing)].RejectButton.GetComponent<Button>().onClick.Invoke();
            Assert.Equal(ContractStatus.Rejected, sowing.Status);
            Assert.DoesNotContain(sowing, ContractsManager.Instance.ContractsActive);
            Assert.Contains(sowing, ContractsManager.Instance.ContractsEnded);
            modal.Close();
            Game.Frames(2);
        }
    }
}
