// Jobs H and I (market prices, loans, economy, staff, trainings): started as the player starts them, checked on their result.
using System.Linq;
using Assets.Scripts.Buildings;
using Assets.Scripts.Models;
using UnityEngine;
using Xunit;

namespace FarmManager.Tests
{
    // One farm for the class: the owner's house, a warehouse and a staff house.
    public class MarketFarm
    {
        public MarketFarm()
        {
            Game.Start();
            foreach (var (name, x, z) in new[] { ("OwnersHouse", 700f, 790f), ("StaffHouse", 730f, 790f), ("Warehouse", 800f, 800f) })
            {
                System.Console.WriteLine("[test] " + name + ": " + (Farm.Build(name, new Vector3(x, 0f, z)) ?? Farm.Build(name, new Vector3(x, 0f, z))));
            }
        }
    }

    public class MarketAndStaffTests : IClassFixture<MarketFarm>
    {
        [Fact]
        public void DailyPricesMoveWithinTheResourceBounds()
        {
            int days = MarketManager.Instance.Days;
            Game.Console("days 5");
            Assert.True(Game.RunUntil(() => MarketManager.Instance.Days >= days + 5, 10f));
            foreach (var entry in MarketManager.Instance.ResourcesPrices.Where(e => e.Key.Type != ResourceModType.FoliageResources && e.Key.Type != ResourceModType.ProductionResource))
            {
                var history = entry.Value.History;
                float growth = Mathf.Abs(entry.Key.MaxPercentageDailyPriceGrowth);
                for (int i = 1; i < history.Count; i++)
                {
                    float change = history[i] / history[i - 1] - 1f;
                    Assert.InRange(change, -growth - 1e-4f, growth + 1e-4f);
                }
            }
        }

        static OwnersBuildingModal OwnersView(int view)
        {
            LogisticManager.Instance.GetAllBuildings<OwnersBuilding>().Single().ShowModalWithView(view);
            Game.Frames(10);
            return GameManager.UIModelView.Modals.GetComponentInChildren<OwnersBuildingModal>();
        }

        static Staff Hire()
        {
            var before = LogisticManager.Instance.Staff.ToList();
            LogisticManager.Instance.GetAllBuildings<OwnersBuilding>().Single().Hire(StaffHeader.Randomize(), null);
            Game.Frames(5);
            return LogisticManager.Instance.Staff.Except(before).Single();
        }

        [Fact]
        public void LoansNeedTheTrainingThenArePaidOutAndRepaidMonthly()
        {
            var modal = OwnersView(6);
            Assert.True(modal.NewLoanNeedTraining.activeSelf);
            Assert.False(modal.NewLoanContainer.activeSelf);

            modal.Close();
            Game.Frames(2);
            Game.Console("finishtraining 28");
            modal = OwnersView(6);
            var items = modal.LoansListContainer.GetComponentsInChildren<LoansToTakeOutListItem>();
            Assert.Equal(GameManager.Loans.Count(), items.Length);
            Assert.False(items.Single(i => i.Amount.text == "1000000").TakeButton.interactable);
            float cash = Wallet.Instance.Cash;
            items.Single(i => i.Amount.text == "50000").TakeButton.onClick.Invoke();
            Assert.Equal(cash + 50000f, Wallet.Instance.Cash);
            var taken = Wallet.Instance.TakenLoans.Keys.Single(l => l.Amount == 50000f);
            Assert.Equal(0, taken.InstallmentPaid);
            modal = OwnersView(7);
            Assert.Single(modal.LoansHistory.GetComponentsInChildren<TableItem>());
            modal.Close();
            Game.Frames(2);

            // Twelve game minutes before the next month begins.
            var date = TimeManager.Instance.Date;
            TimeManager.Instance.GameTime = TimeManager.RealToGameTime(new System.DateTime(date.Year, date.Month, 1).AddMonths(1)) - 1f;
            Assert.True(Game.RunUntil(() => taken.InstallmentPaid > 0, 30f));
            Assert.Contains(Wallet.Instance.GetHistory(), t => t.Name == "WALLET.Pay.LoanInstallment" && Mathf.Abs(t.Amount + taken.OneRate) < 0.5f);
        }

        [Fact]
        public void EconomyViewListsTheTransactionsAndReportsOfTheYear()
        {
            Wallet.Instance.Pay("Wages", 123f);
            Wallet.Instance.Income("WindTurbineEnergy", 77f);
            var modal = OwnersView(0);
            Assert.Equal(Wallet.Instance.Cash.ToString("#,#", GameManager.NumberFormatter), modal.Saldo.text);
            var rows = modal.TransactionsHistory.GetComponentsInChildren<TableItem>();
            Assert.Equal(Wallet.Instance.GetHistory().Count, rows.Length);
            Assert.Contains(rows, r => r.Text2.text == "-123");
            modal.Incomes.isOn = false;
            Game.Frames(1);
            rows = modal.TransactionsHistory.GetComponentsInChildren<TableItem>();
            Assert.Equal(Wallet.Instance.GetHistory(false, true).Count, rows.Length);
            Assert.DoesNotContain(rows, r => r.Text2.text == "77");

            // Past 100 transactions the history has pages: page 2 by its button, then the previous and next buttons.
            for (int i = 1; i <= 150; i++)
            {
                Wallet.Instance.Pay("Wages", i);
            }
            modal.Incomes.isOn = true;
            Game.Frames(1);
            var history = Wallet.Instance.GetHistory(true, true);
            foreach (var (button, first) in new[] { (modal.HistoryItemButtons.transform.Find("Page2"), 100), (modal.HistoryPrevButton.transform, 0), (modal.HistoryNextButton.transform, 100) })
            {
                button.GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
                Game.Frames(1);
                Assert.Equal(history[first].Amount.ToString("0"), modal.TransactionsHistory.GetComponentsInChildren<TableItem>()[0].Text2.text);
            }
            // From page 2, a filter that leaves one page lists that page.
            modal.Outcomes.isOn = false;
            Game.Frames(1);
            Assert.Equal(Wallet.Instance.GetHistory(true, false).Count, modal.TransactionsHistory.GetComponentsInChildren<TableItem>().Length);

            modal = OwnersView(2);
            modal.ReportOutcomeToggle.isOn = true;
            Game.Frames(2);
            var wages = modal.ReportOther.GetComponentsInChildren<ReportListItem>().Single(i => i.GetName() == "Wages");
            Assert.Equal(Mathf.FloorToInt(Wallet.Instance.GetHistory(false, true).Where(t => t.Name == "Wages").Sum(t => t.Amount)).ToString(), wages.Earning.text);
            modal.Close();
            Game.Frames(2);
        }

        [Fact]
        public void TrainingIsPaidRunsAloneAndGivesItsFactor()
        {
            var warehouse = LogisticManager.Instance.GetAllBuildings<WarehouseBuilding>().Single();
            float capacity = warehouse.StoredResources.Capacity;
            var training = TrainingsManager.Instance.GetTraining(32);
            var modal = OwnersView(4);
            int visible = TrainingsManager.Instance.Trainings.Count(t => t.IsVisible);
            Assert.True(Game.RunUntil(() => modal.Trainings.GetComponentsInChildren<TrainingListItem>().Count(i => i.updateTraining) == visible, 5f));
            var items = modal.Trainings.GetComponentsInChildren<TrainingListItem>();
            Assert.DoesNotContain(items, i => i.Title.text == TrainingsManager.Instance.GetTraining(33).LocalizedName);
            float cash = Wallet.Instance.Cash;
            items.Single(i => i.Title.text == training.LocalizedName).TrainButton.onClick.Invoke();
            Game.Frames(5);
            Assert.Equal(cash - training.Price, Wallet.Instance.Cash);
            Assert.Same(training, TrainingsManager.Instance.Current);
            Assert.All(modal.Trainings.GetComponentsInChildren<TrainingListItem>().Where(i => i.updateTraining && i.TrainButton.gameObject.activeSelf), i => Assert.False(i.TrainButton.interactable));
            modal.Close();
            Game.Frames(2);

            Time.timeScale = 400f;
            bool done = Game.RunUntil(() => training.Trained, 5f);
            Time.timeScale = 1f;
            Assert.True(done);
            Assert.Null(TrainingsManager.Instance.Current);
            Assert.Equal(1.1f, TrainingFactor.StorageCapacityFactor);
            Assert.Equal(capacity * 1.1f, warehouse.StoredResources.Capacity, 1);
            Assert.True(TrainingsManager.Instance.GetTraining(33).IsVisible);
        }

        [Fact]
        public void EmployeeIsTrainedForPayDismissedWithAProRatedWageOrRelocated()
        {
            UnityEngine.Random.InitState(1234); // the new staff's abilities are drawn: one under 1 to train
            var staff = Hire();
            var home = staff.Home;
            staff.ShowModal();
            Game.Frames(5);
            var modal = GameManager.UIModelView.Modals.GetComponentsInChildren<StaffModal>().Single(m => m.GetStaff() == staff);
            var ability = staff.Abilities.First(a => a.Value < 1f).Key;
            var item = modal.GetComponentsInChildren<AbilitiesListItem>().Single(i => i.Name.text == ability.LocalizedName);
            float level = staff.Abilities[ability];
            // Free when a training task asks for it (TrainStaffTask), else paid by the level.
            float price = Mathf.Max(0f, staff.TrainPrice(ability));
            int paid = Wallet.Instance.GetHistory().Count(t => t.Name == "WALLET.Pay.StaffTrained" && t.Amount == -price);
            item.PriceText.transform.parent.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.Equal(System.Math.Min(level + 0.2f, 1f), staff.Abilities[ability], 3);
            Assert.Equal(paid + 1, Wallet.Instance.GetHistory().Count(t => t.Name == "WALLET.Pay.StaffTrained" && t.Amount == -price));

            // The head-cam button follows the worker's head; pressed again, it lets go.
            var headCam = modal.transform.Find("HeadCamButton").GetComponent<UnityEngine.UI.Button>();
            headCam.OnPointerClick(null);
            Game.Frames(5);
            Assert.True(GameManager.CameraController.IsHeadCam);
            headCam.OnPointerClick(null);
            Assert.False(GameManager.CameraController.IsHeadCam);

            staff.SetDeliveryPackage(true);
            modal.OnClickDelivery();
            Assert.False(staff.HasDeliveryPackage);

            float wage = staff.Wage * TimeManager.Instance.Date.Day / 31;
            modal.ReleaseButton.onClick.Invoke();
            Game.Frames(2);
            Assert.DoesNotContain(staff, home.Staff);
            Assert.Contains(Wallet.Instance.GetHistory(), t => t.Name == "Wages" && Mathf.Abs(t.Amount + wage) < 0.05f);

            staff = Hire();
            home = staff.Home;
            staff.ShowModal();
            Game.Frames(5);
            modal = GameManager.UIModelView.Modals.GetComponentsInChildren<StaffModal>().Single(m => m.GetStaff() == staff);
            var other = (StaffBuilding)Farm.Build("StaffHouse", new Vector3(730f, 0f, 830f));
            modal.RelocateButton.onClick.Invoke();
            Game.Frames(5);
            var chooser = GameManager.UIModelView.Modals.GetComponentInChildren<StaffHouseChooserModal>();
            chooser.StaffHouseListContainer.GetComponentsInChildren<StaffHouseListItem>().Single(i => i.StaffHouse == other).GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
            Game.Frames(2);
            Assert.Same(other, staff.Home);
            Assert.Contains(staff, other.Staff);
            Assert.DoesNotContain(staff, home.Staff);

            // Once the worker is at the new home, with every bed taken, the chooser has no house to offer and closes:
            // the worker keeps the home.
            staff.ShowModal();
            Game.Frames(5);
            modal = GameManager.UIModelView.Modals.GetComponentsInChildren<StaffModal>().Single(m => m.GetStaff() == staff);
            Assert.True(Game.RunUntil(() => modal.RelocateButton.interactable));
            var beds = LogisticManager.Instance.GetAllBuildings<StaffBuilding>().ToDictionary(h => h, h => h.MaxAssignedStaffCount);
            foreach (var house in beds.Keys)
            {
                house.MaxAssignedStaffCount = house.Staff.Count;
            }
            modal.RelocateButton.onClick.Invoke();
            Game.Frames(5);
            foreach (var house in beds.Keys)
            {
                house.MaxAssignedStaffCount = beds[house];
            }
            Assert.Same(other, staff.Home);
            Assert.Contains(staff, other.Staff);
        }

        [Fact]
        public void StaffPickedInTheMillModalIsAssignedToIt()
        {
            var staff = Hire();
            var mill = Farm.Build("Mill", new Vector3(760f, 0f, 800f));
            mill.ShowModal();
            Game.Frames(10);
            var modal = GameManager.UIModelView.Modals.GetComponentInChildren<ProductionBuildingModal>();
            var picker = modal.GetComponentsInChildren<StaffPicker>().First();
            picker.EmptyContainer.GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
            Game.Frames(5);
            var chooser = GameManager.UIModelView.Modals.GetComponentInChildren<StaffChooserModal>();
            chooser.StaffListContainer.GetComponentsInChildren<StaffListItem>().Single(i => i.Staff == staff).GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
            Game.Frames(10);
            Assert.Contains(staff, mill.AssignedStaff);
            Assert.Same(mill, staff.AssignedProductionBuilding);
            Assert.False(staff.CanBePicked);
            // The picker shows the chosen staff's row instead of its empty slot.
            Assert.True(picker.Container.gameObject.activeSelf);
            Assert.False(picker.EmptyContainer.gameObject.activeSelf);
            Assert.Same(staff, picker.Container.GetComponentInChildren<StaffListItem>().Staff);

            // The second place by the auto-fill button; the production tab then shows a slider for each product.
            Hire();
            modal.StaffContent.transform.Find("AutoFillButton").GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
            Game.Frames(10);
            Assert.Equal(2, mill.AssignedStaff.Distinct().Count());
            modal.extendedToggles[0].Toggle.isOn = true;
            Game.Frames(5);
            Assert.Equal(((ProductionBuilding)mill).AvailableProductions.Count(p => p.ResourceProduced), modal.CurrentProduction.GetComponentsInChildren<ProductionListItem>().Length);
        }

        [Fact]
        public void HiredStaffMovesIntoAFreeBed()
        {
            var houses = LogisticManager.Instance.GetAllBuildings<StaffBuilding>();
            var owners = LogisticManager.Instance.GetAllBuildings<OwnersBuilding>().Single();
            int staff = houses.Sum(h => h.Staff.Count);

            // The staff house's hire button opens the owner's hire view; a permanent worker is hired there.
            var house = houses.First(h => h.HasAvailableBeds && !h.IsForSeasons);
            house.ShowModal();
            Game.Frames(10);
            var modal = GameManager.UIModelView.Modals.GetComponentsInChildren<StaffBuildingModal>().Single(m => m.Building == house);
            modal.StaffListContainer.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.name.StartsWith("HireButton")).OnPointerClick(null);
            Game.Frames(10);
            var view = GameManager.UIModelView.Modals.GetComponentInChildren<OwnersBuildingModal>();
            NewStaffListItem item = null;
            Assert.True(Game.RunUntil(() => (item = view.NewStaffList.GetComponentsInChildren<NewStaffListItem>().FirstOrDefault(i => !i.Staff.IsSeasons && i.ButtonHire.interactable)) != null, 10f));
            item.ButtonHire.OnPointerClick(null);
            // With more than one staff house (another test builds one), the house is chosen in the chooser.
            var chooser = GameManager.UIModelView.Modals.GetComponentInChildren<StaffHouseChooserModal>();
            if (chooser != null)
            {
                chooser.StaffHouseListContainer.GetComponentsInChildren<StaffHouseListItem>().Single(i => i.StaffHouse == house).GetComponent<UnityEngine.UI.Button>().OnPointerClick(null);
            }
            Game.Frames(5);
            Assert.Equal(staff + 1, houses.Sum(h => h.Staff.Count));
            view.Close();
            modal.Close();
            Game.Frames(2);
            owners.Hire(StaffHeader.Randomize(true), null);
            Assert.Equal(staff + 1, houses.Sum(h => h.Staff.Count));
        }
    }
}
