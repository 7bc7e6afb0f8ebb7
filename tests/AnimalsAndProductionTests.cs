// Jobs F and G (animals, bees, production, storage, utility buildings): started as the player starts them, checked on
// their result. Not here (see the report): delivery, vet/inseminator, runaway, hives, feeding,
// production.
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Buildings;
using Assets.Scripts.Models;
using Assets.Scripts.AI;
using UnityEngine;
using Xunit;

namespace FarmManager.Tests
{
    // One game for the class; each test places its own buildings.
    public class AnimalsFarm
    {
        public AnimalsFarm()
        {
            Game.Start();
            Game.Console("money 2000000");
        }
    }

    public class AnimalsAndProductionTests : IClassFixture<AnimalsFarm>
    {
        public AnimalsAndProductionTests(AnimalsFarm farm)
        {
        }

        static T Open<T>(Building building) where T : Object
        {
            building.ShowModal();
            Game.Frames(5);
            return Game.Find<T>();
        }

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
            for (int i = 0; i < 4; i++)
            {
                shed.SpawnAnimal(AgeStage.Adult);
            }
            var modal = Open<AnimalsBuildingModal>(shed);
            Animal weakest = shed.AssignedAnimals.OrderBy(a => a.Health * (1 - a.Age)).First();
            float price = Balancer.AnimalSellPrice(weakest, (int)weakest.AgeStage);
            float cash = Wallet.Instance.Cash;
            modal.Sell();
            Assert.Equal(cash + price, Wallet.Instance.Cash);
            Assert.Equal(3, shed.AssignedAnimals.Count);
            Assert.Equal(3f, shed.StoredResources.Amount(shed.CurrentAnimalPrefab.AsResource));

            modal.Slaughter();
            Assert.Equal(2, shed.AssignedAnimals.Count);
            Assert.Equal(3f, shed.StoredResources.Amount(shed.CurrentAnimalPrefab.AsResource));

            modal.Transfer();
            Game.Frames(3);
            var chooser = Game.Find<RelocateAnimalsChooserModal>();
            chooser.TradeAmount.text = "1";
            chooser.ChangeValueInput();
            Game.Frames(1);
            chooser.GetComponentsInChildren<AnimalsBuildingListItem>().Single(item => item.m_AnimalsBuildingNew == other).Click();
            Assert.Single(shed.AssignedAnimals);
            Assert.Single(other.AssignedAnimals);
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
            float total = from.StoredResources.Amount(line.Resource.Resource) + to.StoredResources.Amount(line.Resource.Resource);
            Input.PressKey(KeyCode.LeftShift);
            line.Click();
            Input.ReleaseKey(KeyCode.LeftShift);
            Game.Frames(3);
            Game.Find<WarehouseChooserModal>().GetComponentsInChildren<WarehouseBuildingListItem>().Single(item => item.Warehouse == to).Click();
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
            Game.Frames(30);
            Assert.True(turbine.kWh > 0f);
            var date = TimeManager.Instance.Date;
            Game.Console("days " + ((new System.DateTime(date.Year, date.Month, 1).AddMonths(1) - date).TotalDays - 0.05).ToString(System.Globalization.CultureInfo.InvariantCulture));
            float kWh = 0f;
            Assert.True(Game.RunUntil(() =>
            {
                if (TimeManager.Instance.Date.Month != date.Month)
                {
                    return true;
                }
                kWh = turbine.kWh;
                return false;
            }, 30));
            Assert.InRange(Sum("WindTurbineEnergy"), kWh * 0.53f, kWh * 0.53f + 60f);
            Assert.True(turbine.kWh < kWh);

            Field field = new[] { 800f, 760f, 820f }.Select(x => Farm.NewField(new Vector3(x, 0, 720), 20, 20)).First(f => f != null);
            Assert.False(field.HasIrrigationBuildingInRage);
            Assert.NotNull(Farm.Build("Irrigation", new Vector3(740, 0, 740)));
            Assert.True(field.HasIrrigationBuildingInRage);

            var garage = (GarageBuilding)Farm.Build("Garage", new Vector3(760, 0, 830));
            var slot = Open<GarageModal>(garage).GetComponentsInChildren<ParkingListItem>().First(item => !item.Parking.IsTaken);
            slot.Click();
            Game.Frames(5);
            Assert.NotNull(Game.Find<MachinesMarketModal>());
        }
    }
}
