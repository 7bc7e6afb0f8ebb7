/*
 * Brings an outside trader who drives a pooled small car to a building, sells warehouse stock and
 * then drives away and is removed. Execute picks a destination and a spawn point. It spawns the
 * trader and car, then runs Coroutine on the trader. A random production building is chosen if one
 * exists, otherwise a random warehouse with capacity, otherwise the call's own building. For each
 * trade resource switched on, Coroutine sells the stock above its keep amount at the market's last
 * price. The Model keeps the car's position and facing so a reloaded trader appears where it was.
 */
using Assets.Scripts.Machines;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TraderCall : BuildingCall
{
    Staff _staff;
    Vehicle _vehicle;

    Building destinationBuilding;

    /// <summary>
    /// Set only when rebuilt from a save; Execute reads it to restore the car's placement.
    /// </summary>
    Model m;
    public TraderCall(Building building) : base(building)
    {

    }

    public TraderCall(Model model) : base(model)
    {
        m = model;
    }

    public static TraderCall Create(Building building)
    {
        var call = new TraderCall(building);

        return call;
    }

    /// <summary>
    /// Unregisters at once if the building is gone. Otherwise it marks the call executed and starts
    /// the trader's coroutine.
    /// </summary>
    public override void Execute()
    {
        base.Execute();

        if (Building == null)
        {
            LogisticManager.Instance.Unregister(this);
            return;
        }

        IsExecuted = true;

        // Fallback spawn point, used if neither the road nor the save supplies one.
        var vehiclePos = new Vector3(10f, 0, 10f);

        destinationBuilding = Building;


        var allProductionBuilding = LogisticManager.Instance.GetAllBuildings<ProductionBuilding>();

        if (allProductionBuilding != null && allProductionBuilding.Count > 0)
        {
            // Random.Range with ints excludes the upper bound, so any index from 0 to Count-1 can
            // be chosen.
            var pb = allProductionBuilding[UnityEngine.Random.Range(0, allProductionBuilding.Count)];

            destinationBuilding = pb;

        }
        else
        {
            // Warehouses are only a fallback when no production building exists, and only those
            // with GetCapacity above zero count.
            var allSellBuildings = LogisticManager.Instance.GetAllBuildings<WarehouseBuilding>().Where(w => w.GetCapacity > 0).ToList();

            if (allSellBuildings != null && allSellBuildings.Count > 0)
            {
                var sb = allSellBuildings[UnityEngine.Random.Range(0, allSellBuildings.Count)];

                destinationBuilding = sb;
            }
        }

        // With no destination the call ends before anything is spawned.
        if (destinationBuilding == null)
        {
            LogisticManager.Instance.Unregister(this);
            return;
        }

        // route stays null unless the master road supplies a start direction.
        Vector3? route = null;
        if (GameManager.MasterRoad != null)
            GameManager.MasterRoad.GetStartPosition(destinationBuilding.transform.position, out vehiclePos, out route);


        // A saved position of Vector3.zero counts as "no save". The saved forward vector then
        // replaces the route. Without a save, a random road position replaces vehiclePos but the
        // road's route is kept.
        if (m != null && m.VehiclePos != Vector3.zero)
        {
            vehiclePos = m.VehiclePos;
            route = m.VehicleForward;
        }
        else
        {
            GameManager.GetRandomRoadPosition(out vehiclePos);
        }



        // The trader is marked external, gets random statistics and the trader mesh before
        // entering the car.
        _staff = GameManager.Spawn(GameManager.Staff, vehiclePos, null);
        _staff.ExternalStaff = true;
        _staff.SetStatistics(StaffHeader.Randomize());
        _staff.SetMesh(Staff.Mesh.Trader, -1);

        // The car comes from the pool under "smallcar" and must go back through ReturnMachine, as
        // Coroutine and DestroyThis do.
        _vehicle = PoolManager.Instance.GetMachine("smallcar") as Vehicle;
        GameManager.Place(_vehicle, vehiclePos, route, 0.3f);
        _vehicle.ExternalMachine = true;

        _staff.EnterVehicle(_vehicle);


        // Runs on the staff object, so destroying that object also stops this coroutine.
        _staff.StartCoroutine(Coroutine());
    }

    /// <summary>
    /// Drives to the destination, walks in and waits five seconds. It then sells each eligible
    /// resource at one per second, walks back to the car and drives to the road's end. Last it
    /// removes itself.
    /// </summary>
    IEnumerator Coroutine()
    {
        _staff.IsBusy = true;

        yield return new WaitForEndOfFrame();

        yield return _staff.DriveToBuildingCoroutine(destinationBuilding);

        yield return new WaitForSeconds(2);

        _staff.ExitVehicle();

        _vehicle.SetIsWorking(true);

        yield return _staff.GoToBuildingCoroutine(destinationBuilding);
        yield return _staff.EnterBuildingCoroutine(destinationBuilding, false, null, true);

        yield return new WaitForSeconds(5);

        // Resources are matched to their trade settings by DisplayName; unselected or unmatched
        // ones are skipped.
        var tradeResSelected = LogisticManager.Instance.TradeResourcesS.Where(r => r.isOnRes).ToList();


        var storedRes = LogisticManager.Instance.GetWarehouseResources(true);

        // Stock under one whole unit is left out, since amounts are floored.
        var availableRes = storedRes.Where(s => Mathf.FloorToInt(s.Amount) > 0);

        foreach (var res in availableRes)
        {
            var refTradeResSelected = tradeResSelected.Where(r => r.resource.DisplayName == res.Resource.DisplayName).FirstOrDefault();

            if (refTradeResSelected == null || refTradeResSelected.isOnRes == false)
            {
                continue;
            }

            int currentResourceAmount = 0;
            // infinityResource means nothing is kept back; otherwise resourceAmount stays in
            // stock. For example, 12.7 stored with 5 kept gives FloorToInt(7.7) = 7 offered.
            float aboveValue = refTradeResSelected.infinityResource == true ? 0 : refTradeResSelected.resourceAmount;

            currentResourceAmount = Mathf.FloorToInt(res.Amount - aboveValue);

            if (currentResourceAmount <= 0)
            {
                continue;
            }

            // sum is what Sell reports as sold, which is what the payment uses. The price is the
            // market's LastPrice if known, else InitialBasePrice. For example, price 3 and sum 7
            // credit 21.
            var sum = LogisticManager.Instance.Sell(new StoredResource(res.Resource, currentResourceAmount));
            var price = res.Resource.InitialBasePrice;

            var prices = MarketManager.Instance.GetPrices(res.Resource);

            if (prices != null)
            {
                price = prices.LastPrice;
            }

            price = price * sum;

            GameManager.Wallet.Sell(res.Resource.DisplayName, price, sum);

            yield return new WaitForSeconds(1);
        }

        yield return _staff.ExitCurrentBuildingCoroutine();

        yield return _staff.PathMovementCoroutine(_vehicle.GetClosestEntrance(_staff.transform.position).transform.position, GraphMaskExt.Staff);

        _staff.EnterVehicle(_vehicle);
        _vehicle.SetIsWorking(false);

        yield return new WaitForSeconds(2);


        // Exit target defaults to the same fixed point as the spawn, unless the master road
        // supplies an end position.
        Vector3 startPosition = new Vector3(10f, 0f, 10f);
        if (GameManager.MasterRoad != null)
            GameManager.MasterRoad.GetEndPosition(_vehicle.transform.position, out startPosition);

        yield return _staff.MachineMovementCoroutine(startPosition, true, GraphMaskExt.Vehicles);

        // Cleanup order: destroy the trader, return the car to the pool, unregister.
        UnityEngine.Object.Destroy(_staff.gameObject);
        PoolManager.Instance.ReturnMachine(_vehicle);

        LogisticManager.Instance.Unregister(this);
    }

    /// <summary>
    /// Same cleanup as the end of Coroutine, without the drive away.
    /// </summary>
    public void DestroyThis()
    {
        UnityEngine.Object.Destroy(_staff.gameObject);
        PoolManager.Instance.ReturnMachine(_vehicle);

        LogisticManager.Instance.Unregister(this);
    }

    /// <summary>
    /// Save form: this constructor fills only the vehicle transform, and only if a car exists, plus
    /// BuildingId, IsExecuted and IsInterrupted, copied directly.
    /// </summary>
    [Serializable]
    public class Model : BuildingCall.Model
    {
        public int[] DeliverAnimalsStages;
        public int[] SickAniamls;
        public Vector3 VehiclePos;
        public Vector3 VehicleForward;
        public string Animal;

        public bool LoveCall;
        public Model() { }

        public Model(TraderCall call)
        {
            if (call._vehicle != null)
            {
                VehiclePos = call._vehicle.transform.position;
                VehicleForward = call._vehicle.transform.forward;
            }

            BuildingId = call.Building.Id;
            IsExecuted = call.IsExecuted;
            IsInterrupted = call.IsInterrupted;
        }
    }
}
