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
        public readonly WarehouseBuilding Warehouse;
        public readonly GarageBuilding Garage;

        public DrivingFarm()
        {
            Game.Start();
            Farm.Build("OwnersHouse", new Vector3(700, 0, 790));
            Warehouse = (WarehouseBuilding)Farm.Build("Warehouse", new Vector3(800, 0, 800));
            Garage = (GarageBuilding)Farm.Build("Garage", new Vector3(760, 0, 830));
            Game.Console("timescale 4");
        }
    }

    public class MarketAndMachinesTests : IClassFixture<DrivingFarm>
    {
        readonly WarehouseBuilding warehouse;
        readonly GarageBuilding garage;

        public MarketAndMachinesTests(DrivingFarm farm)
        {
            warehouse = farm.Warehouse;
            garage = farm.Garage;
        }

        static bool NoDelivery() => !LogisticManager.Instance.Calls.OfType<DeliveringResourcesCall>().Any();

        // The market modal (opened once) on the tab, with the resource clicked and the amount typed.
        static MarketModal Market(bool sell, string resource, int amount)
        {
            if (MarketModal.Instance == null)
            {
                ActionsMenu.Instance.ShowMarketModal();
                Game.Frames(60);
            }
            (sell ? MarketModal.Instance.SellTab : MarketModal.Instance.BuyTab).isOn = true;
            (sell ? MarketModal.Instance.BuyTab : MarketModal.Instance.SellTab).isOn = false;
            Game.Frames(60);
            MarketModal.Instance.GetComponentsInChildren<ResourceListItem>().First(i => i.Resource.Resource.DisplayName == resource).Click();
            MarketModal.Instance.AmountInput.text = amount.ToString();
            return MarketModal.Instance;
        }

        static float Price(string resource) => MarketManager.Instance.GetPrices(GameManager.GetResource(resource)).LastPrice;

        [Fact]
        public void BoughtResourceIsPaidAndBroughtByTruckToTheWarehouse()
        {
            var seeds = GameManager.GetResource("WheatSeeds");
            var market = Market(false, "WheatSeeds", 10);
            float cash = Wallet.Instance.Cash, stock = warehouse.StoredResources.Amount(seeds);
            market.BuyAction();
            Assert.Equal(cash - 10 * Price("WheatSeeds"), Wallet.Instance.Cash, 2);
            Assert.Equal(stock, warehouse.StoredResources.Amount(seeds));
            Assert.True(Game.RunUntil(NoDelivery, 200f));
            Assert.Equal(stock + 10, warehouse.StoredResources.Amount(seeds));
        }

        [Fact]
        public void SoldResourceIsPaidAndCollectedByTruck()
        {
            Game.Console("supply PotatoSeeds 20");
            var seeds = GameManager.GetResource("PotatoSeeds");
            var market = Market(true, "PotatoSeeds", 5);
            float cash = Wallet.Instance.Cash, stock = warehouse.StoredResources.Amount(seeds);
            market.SellAction();
            Assert.Equal(cash + 5 * Price("PotatoSeeds"), Wallet.Instance.Cash, 2);
            Assert.True(Game.RunUntil(NoDelivery, 200f));
            Assert.Equal(stock - 5, warehouse.StoredResources.Amount(seeds));
        }

        // The delivery itself does not end yet (the tractor circles its parking point): see the report.
        [Fact]
        public void BoughtMachineIsPaidAndDeliveredToAParkingOfTheChosenGarage()
        {
            ActionsMenu.Instance.ShowMachinesMarketModal();
            Game.Frames(100);
            var modal = Game.Find<MachinesMarketModal>();
            var item = modal.GetComponentsInChildren<MachineListItem>().First(m => m.GetMachine().Name == "Tractor");
            float cash = Wallet.Instance.Cash, price = item.GetMarketMachine().GetPrice;
            item.Click();
            modal.BuyButton.onClick.Invoke();
            Game.Frames(10);
            Game.Find<GarageChooserModal>().GetComponentsInChildren<GarageListItem>().Single(g => g.Garage == garage).Click();
            Assert.Equal(cash - price, Wallet.Instance.Cash, 2);
            var call = LogisticManager.Instance.Calls.OfType<DeliveringMachineCall>().Single();
            Assert.Same(garage, call.Parking.Garage);
            Assert.Equal("Tractor", call.Vehicle.Name);
        }

        [Fact]
        public void BuildingIsFinishedAfterTheMaterialsTruckArrives()
        {
            Building house = Farm.Build("StaffHouse", new Vector3(730, 0, 790), false);
            Assert.True(house.IsBeingBuilt);
            Assert.Contains(LogisticManager.Instance.Calls, c => c is DeliveringBuildingResourcesCall);
            Assert.True(Game.RunUntil(() => !house.IsBeingBuilt, 100f));
        }
    }
}
