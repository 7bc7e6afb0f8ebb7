// Jobs D (construction and land): started as the player starts them, checked on their result.
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Buildings;
using Assets.Scripts.Models;
using UnityEngine;
using Assets.Scripts.Foliage;
using UnityEngine.UI;
using Xunit;

namespace FarmManager.Tests
{
    public class ConstructionTests
    {
        [Fact]
        public void BuildingsAndFieldsArePaidAndPlacedByTheirRules()
        {
            // The fixed seed makes the terrain and trees, and so these positions, the same on
            // every run.
            Game.Start(false, "--seed", "1234");
            float cash = Wallet.Instance.Cash;
            // A message shown first does not keep the message with the house's Build option from coming.
            MessagesManager.Instance.AddMessage(false, "BuildingNoPath", false);
            Building house = Farm.Build("OwnersHouse", new Vector3(740, 0, 800), fromList: true);
            Assert.NotNull(house);
            Assert.False(house.IsBeingBuilt);
            Assert.Equal(cash - 50000f, Wallet.Instance.Cash);
            // A second owner's house is refused.
            Assert.Null(Farm.Build("OwnersHouse", new Vector3(800, 0, 830)));

            // The warehouse's item pressed in the build menu's list; F1 and F2 answer after it.
            Building warehouse = Farm.Build("Warehouse", new Vector3(800, 0, 800), fromList: true);
            Assert.NotNull(warehouse);
            Assert.Equal(cash - 90000f, Wallet.Instance.Cash);

            // A field pays 5 per square metre; a click without a drag is refused, a short drag widened to 10 m.
            Field field = Farm.NewField(new Vector3(740, 0, 720), 20, 20);
            Bounds area = field.GetComponent<BoxCollider>().bounds;
            // Each collider side is rounded before multiplying. A 20 × 20 field is 400 m², which
            // costs 2000.
            Assert.Equal(cash - 90000f - 5f * Mathf.Round(area.size.x) * Mathf.Round(area.size.z), Wallet.Instance.Cash);
            // A 1 × 1 drag counts as a click without a drag and is refused.
            Assert.Null(Farm.NewField(new Vector3(780, 0, 720), 1, 1));
            Field widened = Farm.NewField(new Vector3(800, 0, 720), 5, 5);
            Assert.Equal(10f, Mathf.Round(widened.GetComponent<BoxCollider>().bounds.size.x));

            // A long drag is cut to the small owner's house's 50 m; no field over the plot's edge or over a building.
            Field large = Farm.NewField(new Vector3(720, 0, 840), 70, 70);
            Assert.Equal(50f, Mathf.Round(large.GetComponent<BoxCollider>().bounds.size.z));
            // This point is past the plot's edge.
            Assert.Null(Farm.NewField(new Vector3(870, 0, 700), 20, 20));
            Assert.Null(Farm.NewField(warehouse.transform.position, 20, 20));
            Settle();
            Vector3 p = OpenSpot(780, 714);
            // This snaps x to the middle of a 4 m cell, so the road runs along one column. For
            // example, 781 becomes 195 × 4 + 2 = 782.
            float x = Mathf.Floor(p.x / 4f) * 4f + 2f;
            int roads = RoadsManager.Instance.Roads.Count;
            Road(new Vector2(x, p.z - 20f), new Vector2(x, p.z + 20f), "road2");
            Assert.True(RoadsManager.Instance.Roads.Count > roads);
            Assert.Equal("Dirt", RoadsManager.Instance.Roads.Last().TextureName);

            // Not enough money: the wind turbine's (90000) item is disabled, nothing placed (once the trees under the fields and road are cut and sold).
            Settle();
            // The money command adds the given amount, so this brings cash to exactly 89000, just
            // under the turbine's 90000.
            Game.Console("money " + (int)(89000f - Wallet.Instance.Cash));
            Assert.Equal(89000f, Wallet.Instance.Cash);
            Assert.Null(Farm.Build("WindTurbine", new Vector3(820, 0, 820), fromList: true));
            Assert.Equal(89000f, Wallet.Instance.Cash);
        }

        // Runs until the trees cut under new buildings, fields and roads are down (each sold for 100).
        internal static void Settle()
        {
            Assert.True(Game.RunUntil(() => Object.FindObjectsOfType<TreeCutter>().Length == 0, 30f));
        }

        // The point nearest (x, z) on an 8 m grid within 16 m that has no tree within 20 m, so that none stands in the way of a click.
        internal static Vector3 OpenSpot(float x, float z)
        {
            var trees = ForestRenderer.Instance.GetTrees().Where(t => t != null).Select(t => t.transform.position).ToList();
            // Each z offset is tried across all x offsets before the next z. The first clear point
            // in that order is returned, not strictly the nearest.
            int[] steps = { 0, 8, -8, 16, -16 };
            foreach (int dz in steps)
            {
                foreach (int dx in steps)
                {
                    // The check is a square of ±20 m on each axis, not a circle.
                    if (!trees.Any(t => Mathf.Abs(t.x - x - dx) < 20f && Mathf.Abs(t.z - z - dz) < 20f))
                    {
                        return new Vector3(x + dx, 0, z + dz);
                    }
                }
            }
            // If no grid point is clear, the requested point is returned even though trees stand
            // near it.
            return new Vector3(x, 0, z);
        }

        // Demolish mode from the actions menu, a click on the point of the world (a building's body, the ground under
        // a field, road or tree), then Escape ends the mode.
        internal static void Demolish(Vector3 point)
        {
            Farm.Press("DemolishActionButton");
            // The frames between moving the pointer, pressing and releasing let the game see the
            // hover, then the press, then the release as separate steps.
            Input.mousePosition = Camera.main.WorldToScreenPoint(point);
            Game.Frames(2);
            Input.PressMouseButton(0);
            Game.Frames(1);
            Input.ReleaseMouseButton(0);
            Game.Frames(2);
            FarmHost.Host.Key("Escape");
        }

        // F2 and a road's button (road1 paved, road2 dirt), then a drag on the terrain from one cell to the other; Escape puts the selector away.
        internal static void Road(Vector2 from, Vector2 to, string button = "road1")
        {
            FarmHost.Host.Key("F2");
            Farm.Press(button);
            Farm.PointAt(from.x, from.y);
            Game.Frames(3);
            Input.PressMouseButton(0);
            Game.Frames(2);
            Farm.PointAt(to.x, to.y);
            Game.Frames(20);
            Input.ReleaseMouseButton(0);
            Game.Frames(3);
            FarmHost.Host.Key("Escape");
        }
    }

    public class ConstructionFarm
    {
        public readonly Building House;

        // A seed whose first plot has a pond at its south edge (x 812..844 along z = 686), for the bridge.
        public ConstructionFarm()
        {
            Game.Start(false, "--seed", "52297839");
            House = Farm.Build("OwnersHouse", new Vector3(740, 0, 800));
        }
    }

    // One seeded farm with the owner's house; each test works on its own part of it.
    public class ConstructionTestsOnOneFarm : IClassFixture<ConstructionFarm>
    {
        readonly ConstructionFarm farm;

        public ConstructionTestsOnOneFarm(ConstructionFarm farm)
        {
            this.farm = farm;
        }

        // Demolish mode: a built warehouse gives back 25 %, one under construction all of it; a field without crop goes at once.
        [Fact]
        public void DemolishRefundsBuildingsAndRemovesFieldsAndRoads()
        {
            Building built = Farm.Build("Warehouse", ConstructionTests.OpenSpot(800, 840));
            // The false argument leaves this warehouse under construction, so demolishing it
            // refunds everything.
            Building unfinished = Farm.Build("Warehouse", ConstructionTests.OpenSpot(800, 800), false);
            ConstructionTests.Settle();
            float cash = Wallet.Instance.Cash;
            ConstructionTests.Demolish(built.transform.position);
            // The test compares with == rather than Assert.Null because a destroyed Unity object
            // only equals null through UnityEngine.Object's overloaded ==; the C# reference itself
            // stays set.
            Assert.True(built == null);
            // Warehouse 40000: the built one refunds a quarter, 10000. The unfinished one below
            // refunds all 40000, making 50000 in total.
            Assert.Equal(cash + 10000f, Wallet.Instance.Cash);
            ConstructionTests.Demolish(unfinished.transform.position);
            Assert.True(unfinished == null);
            Assert.Equal(cash + 50000f, Wallet.Instance.Cash);

            Vector3 p = ConstructionTests.OpenSpot(700, 730);
            Field field = Farm.NewField(p, 20, 20);
            ConstructionTests.Demolish(Farm.Ground(p.x, p.z));
            // The field may take some frames to go, so the test waits up to 5 s.
            Assert.True(Game.RunUntil(() => field == null, 5f));

            // A paved road of 40 m: 11 pieces of 4 m, paid 10 + 10 per 4 m along the slope; one piece demolished.
            ConstructionTests.Settle();
            p = ConstructionTests.OpenSpot(780, 714);
            float x = Mathf.Floor(p.x / 4f) * 4f + 2f;
            int roads = RoadsManager.Instance.Roads.Count;
            cash = Wallet.Instance.Cash;
            ConstructionTests.Road(new Vector2(x, p.z - 20f), new Vector2(x, p.z + 20f));
            // 40 m at 4 m per piece is 10 steps, and both end cells count, so there are 11 pieces.
            // The cost is 10 + 10 × 10 = 110, and the slope can add up to 5.
            Assert.Equal(roads + 11, RoadsManager.Instance.Roads.Count);
            Assert.InRange(cash - Wallet.Instance.Cash, 110f, 115f);
            ConstructionTests.Demolish(Farm.Ground(x, p.z));
            Game.Frames(2);
            Assert.Equal(roads + 10, RoadsManager.Instance.Roads.Count);
        }

        // A decorative tree (300) becomes a tree of the forest; in demolish mode a click cuts it, sold for 100.
        [Fact]
        public void TreesArePlantedAndCutOnOwnedLand()
        {
            // The test waits for the master road so that later road trees and the cash count are
            // settled first.
            Assert.True(Game.RunUntil(() => SavesManager.MasterRoadCreated, 30f));
            ConstructionTests.Settle();
            var before = ForestRenderer.Instance.GetTrees();
            float cash = Wallet.Instance.Cash;
            // With this, the tree is placed at once instead of going through construction.
            Game.Console("buildimmediate 1");
            UiManager.Instance.Building(GameManager.Buildings.First(b => b.Name == "DecorativeTree").gameObject);
            // Up to 6 points, 6 m apart, are tried; the loop stops at the first click that spends
            // money.
            for (int i = 0; i < 6 && Wallet.Instance.Cash == cash; i++)
            {
                Farm.Click(700 + 6 * i, 840);
            }
            // The selector may still be open after placing; Escape is sent only if it is.
            if (Object.FindObjectOfType<Assets.Selectors.Selector>() != null)
            {
                FarmHost.Host.Key("Escape");
            }
            Assert.Equal(cash - 300f, Wallet.Instance.Cash);
            // Single requires exactly one new tree.
            var planted = ForestRenderer.Instance.GetTrees().Except(before).Single();

            ConstructionTests.Demolish(Farm.Ground(planted.transform.position.x, planted.transform.position.z));
            Assert.True(Game.RunUntil(() => planted == null, 30f));
            // 300 paid for the tree, less 100 from selling it when cut.
            Assert.Equal(cash - 200f, Wallet.Instance.Cash);

            // The highest tree of the farm's map cell, hovered in demolish mode with the camera over it, is outlined without error.
            var highest = ForestRenderer.Instance.GetTrees().Where(t => t != null && Mathf.Abs(t.transform.position.x - 768f) < 256f && Mathf.Abs(t.transform.position.z - 768f) < 256f).OrderByDescending(t => t.transform.position.y).First();
            Vector3 view = Camera.main.transform.position;
            // This moves the camera 60 m back along its own view direction, so the tree sits in
            // front of it.
            Camera.main.transform.position = highest.transform.position - Camera.main.transform.forward * 60f;
            var errors = Game.Exceptions(() =>
            {
                Farm.Press("DemolishActionButton");
                Input.mousePosition = Camera.main.WorldToScreenPoint(highest.GetComponentInChildren<Collider>().bounds.center);
                Game.Frames(5);
                FarmHost.Host.Key("Escape");
            });
            // Restored before Assert.Empty for the same reason: the farm fixture is shared.
            Camera.main.transform.position = view;
            Assert.Empty(errors);
        }

        // A paved road over the pond: its pieces over water become one bridge between two ramps, raised above the
        // water line; the whole road is paid by its length (52 m: 10 + 10 per 4 m).
        [Fact]
        public void RoadOverWaterGetsAPaidBridge()
        {
            Assert.True(Game.RunUntil(() => SavesManager.MasterRoadCreated, 30f));
            ConstructionTests.Settle();
            // Bridges that already exist are recorded so Except leaves only the one this road
            // makes.
            var before = Object.FindObjectsOfType<Bridge>().Where(b => b.name == "Bridge").ToList();
            // The camera looks west from the map's middle: the player scrolls east of the pond to see it, then back.
            Vector3 view = Camera.main.transform.position;
            // This point is east of the pond, so the drag's ends are on screen.
            Camera.main.transform.position = new Vector3(920f, 75f, 686f);
            Game.Frames(2);
            float cash = Wallet.Instance.Cash;
            // 802 to 854 is 52 m, or 13 steps of 4 m: 10 + 13 × 10 = 140.
            ConstructionTests.Road(new Vector2(802, 686), new Vector2(854, 686));
            // The camera is put back before any assert. Otherwise a failure would leave it moved
            // for the other tests on the shared farm.
            Camera.main.transform.position = view;
            Bridge bridge = Object.FindObjectsOfType<Bridge>().Where(b => b.name == "Bridge").Except(before).Single();
            // The number of pieces over water may vary between 5 and 12.
            Assert.InRange(bridge.GetComponentsInChildren<Road>().Length, 5, 12);
            Assert.All(bridge.GetComponentsInChildren<Road>(), r => Assert.True(TerrainGenerator.IsWater(r.GetComponent<BoxCollider>())));
            // The bridge's own root transform is left out; only its named parts are checked.
            Assert.All(bridge.GetComponentsInChildren<Transform>().Where(t => t != bridge.transform && t.name.StartsWith("Bridge")), t => Assert.True(t.position.y > TerrainGrid.Instance.WaterLevel + 1f));
            Assert.InRange(cash - Wallet.Instance.Cash, 140f, 145f);
        }

        // A click on the glasshouse opens its field's modal; the auto-watering button pays for it once and hides.
        [Fact]
        public void GlasshouseGetsAutoWateringFromItsFieldModal()
        {
            var glasshouse = (GlasshouseBuilding)Farm.Build("Glasshouse", new Vector3(740, 0, 690));
            ConstructionTests.Settle();
            // The ground under it is levelled: its field lies flat on it.
            Assert.InRange(glasshouse._field.GetComponent<BoxCollider>().bounds.size.y, 0f, 2f);
            Vector3 p = glasshouse.transform.position;
            Farm.Click(p.x, p.z);
            FieldModal modal = Object.FindObjectOfType<FieldModal>();
            Button button = modal.GetComponentsInChildren<Button>(true).First(b => b.name == "AutowateringUpgrade");
            float cash = Wallet.Instance.Cash;
            button.OnPointerClick(null);
            Assert.True(glasshouse.HasUpgrade("autowatering"));
            Assert.Equal(cash - GlasshouseBuilding.AutoWateringUpgradePrice, Wallet.Instance.Cash);
            Assert.False(button.gameObject.activeSelf);
            modal.Close();
        }
    }

    public class OwnersHouseFarm
    {
        /// <summary>
        /// -1 marks that no upgrade has been done yet. Both tests call Upgrade in either order, and
        /// this fixture is shared, so the amount paid is kept here for the second test.
        /// </summary>
        public float UpgradePaid = -1f;

        public OwnersHouseFarm()
        {
            Game.Start(false, "--seed", "1234");
            Farm.Build("OwnersHouse", new Vector3(740, 0, 800));
        }
    }

    // The owner's house chain (S, then M): its modal's upgrade tab and, from M on, buying land up to the demo's 3 plots.
    public class OwnersHouseTests : IClassFixture<OwnersHouseFarm>
    {
        readonly OwnersHouseFarm farm;

        public OwnersHouseTests(OwnersHouseFarm farm)
        {
            this.farm = farm;
        }

        static OwnersBuilding House => LogisticManager.Instance.GetAllBuildings<OwnersBuilding>().Single();

        static OwnersBuildingModal Open()
        {
            House.ShowModal();
            Game.Frames(3);
            return Object.FindObjectOfType<OwnersBuildingModal>();
        }

        // Once per farm: the S house's upgrade tab, its OK pays the next house's price, the old house gives way to the larger one.
        void Upgrade()
        {
            // The upgrade runs only once per fixture; later calls find it already done.
            if (farm.UpgradePaid >= 0f)
            {
                return;
            }
            // The money command adds to cash, so the M house's price is covered.
            Game.Console("money 200000");
            OwnersBuilding old = House;
            Assert.Equal(BuildingSize.S, old.BuildingSize);
            OwnersBuildingModal modal = Open();
            Assert.True(modal.UpgradeTab.activeSelf);
            modal.UpgradeTab.GetComponent<Toggle>().OnPointerClick(null);
            Game.Frames(3);
            Assert.True(modal.OkButton.interactable);
            float cash = Wallet.Instance.Cash;
            modal.OkButton.OnPointerClick(null);
            farm.UpgradePaid = cash - Wallet.Instance.Cash;
            // Both the old house and the closed modal are checked with Unity's null comparison
            // after destruction.
            Assert.True(Game.RunUntil(() => old == null && modal == null, 10f));
        }

        [Fact]
        public void UpgradePaysAndReplacesTheOwnersHouse()
        {
            Upgrade();
            Assert.Equal(BuildingSize.M, House.BuildingSize);
            // The M house's price, less the 25 % the old house's demolition gives back.
            Assert.Equal(House.GetPrice - 50000f / 4f, farm.UpgradePaid);
            Assert.True(Game.RunUntil(() => !House.IsBeingBuilt, 30f));
        }

        // Buy land from the M house: a click on a neighbouring plot, the modal's buy button pays the price it shows
        // (40000 for the 2nd plot, then half of it more ×1.25^(owned-1)); the demo refuses a 4th. A plot declined with
        // Cancel first leaves the next plot's click free to open its modal.
        [Fact]
        public void BuyLandPaysPerPlotUpToTheDemoLimit()
        {
            Upgrade();
            Game.Console("money 200000");
            UserField land = TerrainGrid.Instance.UserField;
            OwnersBuildingModal modal = Open();
            Assert.True(modal.BuyNewLand.interactable);
            modal.BuyNewLand.OnPointerClick(null);
            Game.Frames(3);
            Assert.True(land.BuingMode);
            // Last is used so the declined plot is a different one from the plots the loop takes
            // with First.
            UserFieldItem declined = land.UserFields.Last(u => u.CanBuy);
            Farm.Click(declined.Position.x, declined.Position.z);
            Object.FindObjectOfType<BuyNewLandModal>().transform.Find("ButtonCancel").GetComponent<Button>().OnPointerClick(null);
            Game.Frames(2);
            // The second plot costs 40000 + 20000 × 1.25^(2-1) = 65000. The third entry is 0
            // because the demo stops at 3 owned plots, so the last click pays nothing.
            float[] prices = { 40000f, 65000f, 0f };
            for (int i = 0; i < 3; i++)
            {
                UserFieldItem plot = land.UserFields.First(u => u.CanBuy);
                Farm.Click(plot.Position.x, plot.Position.z);
                BuyNewLandModal buy = Object.FindObjectOfType<BuyNewLandModal>();
                float cash = Wallet.Instance.Cash;
                // The third plot's buy button is expected to be disabled. It is still clicked to
                // show that nothing is paid.
                Assert.Equal(i < 2, buy.ButtonBuy.interactable);
                buy.ButtonBuy.OnPointerClick(null);
                Game.Frames(2);
                Assert.Equal(prices[i], cash - Wallet.Instance.Cash);
                Assert.Equal(i < 2, plot.Owned);
            }
            Assert.Equal(3, land.UserFields.Count(u => u.Owned));
            FarmHost.Host.Key("Escape");
            Assert.False(land.BuingMode);
            // Once buying mode ends, no plot is offered for sale.
            Assert.DoesNotContain(land.UserFields, u => u.CanBuy);
        }

        // A warehouse built whole loses its destroyed stage; `prerenovate` reloads it damaged (stage 1) and shows the
        // renovate button; in renovate mode a click on it pays a tenth of its price and the destroyed part is rebuilt.
        [Fact]
        public void DamagedWarehouseIsRenovatedFromTheActionsMenu()
        {
            Building built = Farm.Build("Warehouse", new Vector3(800, 0, 800));
            Vector3 p = built.transform.position;
            Assert.True(built.transform.Find("roof").GetComponent<MeshRenderer>().enabled && built.transform.Find("roof_destroyed") == null);
            Game.Console("prerenovate");
            // prerenovate reloads the warehouse, so `built` may no longer be the live object. It
            // is found again by its position.
            var warehouse = LogisticManager.Instance.GetAllBuildings<WarehouseBuilding>().Single(w => w.transform.position == p);
            Assert.True(warehouse.CanRenovate() && ActionsMenu.Instance.RenovateButton.activeSelf);
            Assert.True(!warehouse.transform.Find("roof").GetComponent<MeshRenderer>().enabled && warehouse.transform.Find("roof_destroyed").gameObject.activeSelf);
            Farm.Press("RenovateButton");
            float cash = Wallet.Instance.Cash;
            Input.mousePosition = Camera.main.WorldToScreenPoint(p);
            Game.Frames(2);
            Input.PressMouseButton(0);
            Game.Frames(1);
            Input.ReleaseMouseButton(0);
            Game.Frames(2);
            // A tenth of the warehouse's 40000.
            Assert.Equal(cash - 4000f, Wallet.Instance.Cash);
            Assert.True(warehouse.IsRenovating);
            Assert.True(Game.RunUntil(() => !warehouse.IsRenovating, 30f));
            Assert.False(warehouse.CanRenovate());
            Assert.True(warehouse.transform.Find("roof").GetComponent<MeshRenderer>().enabled && warehouse.transform.Find("roof_destroyed") == null);
        }
    }
}
