// Jobs H and I (market prices, loans, staff): started as the player starts them, checked on their result.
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

        [Fact]
        public void LoanIsPaidOutAndRepaidInMonthlyInstalments()
        {
            var loan = GameManager.Loans.OrderBy(l => l.Amount).First();
            GameManager.UIModelView.OnTakeLoan(loan);
            Assert.Contains(Wallet.Instance.GetHistory(), t => t.Name == "Loan" && t.Amount == loan.Amount);
            var taken = Wallet.Instance.TakenLoans.Keys.Single(l => l.Amount == loan.Amount);
            Assert.Equal(0, taken.InstallmentPaid);

            // Two game hours before the next month begins.
            var date = TimeManager.Instance.Date;
            TimeManager.Instance.GameTime = TimeManager.RealToGameTime(new System.DateTime(date.Year, date.Month, 1).AddMonths(1)) - 10f;
            Assert.True(Game.RunUntil(() => taken.InstallmentPaid > 0, 30f));
            Assert.Contains(Wallet.Instance.GetHistory(), t => t.Name == "WALLET.Pay.LoanInstallment" && Mathf.Abs(t.Amount + taken.OneRate) < 0.5f);
        }

        [Fact]
        public void HiredStaffMovesIntoAFreeBed()
        {
            var house = LogisticManager.Instance.GetAllBuildings<StaffBuilding>().Single();
            var owners = LogisticManager.Instance.GetAllBuildings<OwnersBuilding>().Single();
            int staff = house.Staff.Count;

            owners.Hire(StaffHeader.Randomize(), null);
            Assert.Equal(staff + 1, house.Staff.Count);
            owners.Hire(StaffHeader.Randomize(true), null);
            Assert.Equal(staff + 1, house.Staff.Count);
        }
    }
}
