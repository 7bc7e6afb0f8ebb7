/*
 * Runs a field job in which one staff member drives a tractor and trailer across a field to pick
 * up bales and hay piles, then unloads them into warehouses or hands them to a delivery call. A
 * call is built fresh from a field, staff, tractor and trailer, or rebuilt from a saved Model.
 * Execute may first ask the player whether to go on when no warehouse has room. PrepareCall lays
 * out a serpentine grid of stop positions, and Coroutine then visits each stop and collects every
 * item within positionRange. ReturnResource empties the trailer whenever the hay socket is full
 * and once more at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Machines;
using UnityEngine;

public class CollectingBalesCall : FieldPositionsCall
{
    /// <summary>
    /// Used for a fresh call; _listener is kept because CreatePositions reads the field's along
    /// axis from it.
    /// </summary>
    public CollectingBalesCall(Assets.Scripts.Field listener, Staff balerStaff, Vehicle tractor, Machine trailerForBales) : base(listener)
    {
        Field = listener;
        Staff = balerStaff;
        Tractor = tractor;
        Trailer = trailerForBales;

        _listener = listener;
    }

    /// <summary>
    /// Rebuilds a saved call. Staff and machines are taken only when LogisticManager reports them
    /// free for this call.
    /// </summary>
    public CollectingBalesCall(Model model) : base(model)
    {
        Field = LogisticManager.Instance.Fields.FirstOrDefault((Assets.Scripts.Field s) => s.Id == model.FieldId);
        Staff = LogisticManager.Instance.IsObjectFreeForCall(model.StaffId, this) ? LogisticManager.Instance.Staff.FirstOrDefault((Staff s) => s.Id == model.StaffId) : null;
        Tractor = LogisticManager.Instance.IsObjectFreeForCall(model.VehicleId, this) ? LogisticManager.Instance.Machines.FirstOrDefault((Machine m) => m.Id == model.VehicleId) as Vehicle : null;
        Trailer = LogisticManager.Instance.IsObjectFreeForCall(model.MachineId, this) ? LogisticManager.Instance.Machines.FirstOrDefault((Machine m) => m.Id == model.MachineId) : null;
        // Without both machines the call cannot run, so it marks itself executed and interrupted,
        // unregisters, and sends home whatever it did get.
        if (Tractor == null || Trailer == null)
        {
            IsExecuted = true;
            IsInterrupted = true;
            LogisticManager.Instance.Unregister(this);
            // At most one machine is non-null at this point, so only that one is parked.
            if (Tractor != null)
            {
                Tractor.PutMachineToParking();
            }
            else if (Trailer != null)
            {
                Trailer.PutMachineToParking();
            }
            if (Staff != null)
            {
                Staff.BackToHome(true);
            }
            return;
        }
        // A missing driver is replaced by a spawned external worker with random statistics, placed
        // at the tractor.
        if (Staff == null)
        {
            Staff = GameManager.Spawn<Staff>(GameManager.Staff, Tractor.transform.position, null);
            Staff.SetStatistics(StaffHeader.Randomize(false));
            Staff.ExternalStaff = true;
        }
        // Records the saved ids as taken by this call.
        UsedObjects.Add(model.StaffId);
        UsedObjects.Add(model.VehicleId);
        UsedObjects.Add(model.MachineId);
    }

    protected override bool IsMachineCall => true;

    public Assets.Scripts.Field Field { get; private set; }

    public Staff Staff { get; private set; }

    public new Vehicle Tractor { get; private set; }

    public Machine Trailer { get; private set; }

    /// <summary>
    /// Set in Execute from the trailer's MachineTag. It chooses the "haysocket" child instead of
    /// "spawn" as the parent for collected bales.
    /// </summary>
    private bool IsSelfLoadingTrailer;

    /// <summary>
    /// Pickup radius around each stop; set in PrepareCall and compared against item distances in
    /// Coroutine.
    /// </summary>
    private float positionRange;

    /// <summary>
    /// Cached BoxCollider of the trailer's "spawn" child, whose z size sets where loaded bales are
    /// placed.
    /// </summary>
    private BoxCollider spawnCollider;

    private int numberOfItems;

    /// <summary>
    /// Releases the busy flags on staff, tractor and trailer, skipping any that are null.
    /// </summary>
    private void ClearCall()
    {
        if (Staff != null)
        {
            this.Staff.IsBusy = false;
        }
        if (Tractor != null)
        {
            this.Tractor.IsBusyExecutingCall = false;
        }
        if (Trailer != null)
        {
            this.Trailer.IsBusyExecutingCall = false;
        }
    }

    /// <summary>
    /// Starts the call. A fresh call checks warehouse space. A resumed call moves its saved
    /// finished positions into the done list. Both then start Coroutine on the field, which waits
    /// until any player choice is made.
    /// </summary>
    public override void Execute()
    {
        IsExecuted = true;
        IsSelfLoadingTrailer = Trailer.MachineTag == "selfloadingtrailer";
        // _loadModel is null only for a call that was not loaded from a save.
        if (_loadModel == null)
        {
            float totalToHarvest = Field.EstimateHarvestAmount();
            Debug.Log(totalToHarvest);
            // The total estimate is only logged. Space is checked for the current bale count on
            // the field, and when none is found the player decides through the modal.
            bool warehouseFound = GetClosestWarehouseForResource(GameManager.Bale.Resource, Field.Bales.Count, false);
            if (!warehouseFound)
            {
                waitForPlayerChoice = true;
                QuestionModal.Choose("NoAvailableSpaceForHarvestingHeader", "NoAvailableSpaceForHarvestingBody", delegate
                {
                    SetPlayerChoice(true);
                }, delegate
                {
                    SetPlayerChoice(false);
                });
            }
        }
        // Restores progress: each saved finished position is matched to a waiting position, which
        // moves to the done list and becomes the last position.
        if (ArePositionsWaiting && _loadModel != null && _loadModel.PositionsDone != null && _loadModel.PositionsDone.Length > 0)
        {
            Transform haySocketTransform = Trailer.transform.Find("spawn");
            if (IsSelfLoadingTrailer)
            {
                haySocketTransform = Trailer.transform.Find("haysocket");
            }
            foreach (Vector3 done in _loadModel.PositionsDone)
            {
                for (int index = 0; index < _positionsWaiting.Count; index++)
                {
                    FieldPosition fieldPosition = _positionsWaiting[index];
                    // Matching uses a 0.1 tolerance on the horizontal plane, so stored float
                    // positions still match. Only the first match per saved point is taken.
                    if (done.XZDistance(fieldPosition.Position) < 0.1f)
                    {
                        _positionsDone.Add(fieldPosition);
                        _lastPosition = fieldPosition;
                        _positionsWaiting.RemoveAt(index);
                        break;
                    }
                }
            }
        }
        // While the modal is open, PrepareCall is left to SetPlayerChoice.
        if (!waitForPlayerChoice)
        {
            PrepareCall();
        }
        // Coroutine runs on the field's MonoBehaviour and first waits on waitForPlayerChoice.
        Field.StartCoroutine(Coroutine());
    }

    /// <summary>
    /// True unless the player declines in the modal; when false, Coroutine ends the call without
    /// collecting.
    /// </summary>
    private bool sellFromField = true;

    /// <summary>
    /// Holds Coroutine at its first WaitWhile until SetPlayerChoice runs.
    /// </summary>
    private bool waitForPlayerChoice;

    /// <summary>
    /// Modal callback. Accepting builds the positions first, then clearing the flag releases
    /// Coroutine on its next frame check.
    /// </summary>
    public void SetPlayerChoice(bool playerAccept)
    {
        if (playerAccept)
        {
            PrepareCall();
        }
        sellFromField = playerAccept;
        waitForPlayerChoice = false;
    }

    /// <summary>
    /// Builds the stop grid from the field bounds and a footprint of trailer working width by 4
    /// units, adds it to the waiting positions, and assigns the machines and staff to the field.
    /// </summary>
    public void PrepareCall()
    {
        Vector3 machineSize = new Vector3(this.Trailer.WorkingWidth, 0f, 4f);
        if (Trailer.MachineTag == "trailerforbales")
        {
            machineSize = new Vector3(this.Trailer.WorkingWidth, 0f, 4f);
        }
        // Rows alternate direction, and 10 units at each row end become border positions.
        List<FieldPosition> positions = this.CreatePositions(Field.GetBounds(), machineSize, true, 10f);
        this.AddPositions(positions);
        // Example: a working width of 3 and neighbouring stops 4 apart give a range of max(4, 3) =
        // 4. With two or fewer positions, positionRange keeps its previous value.
        if (positions != null && positions.Count<FieldPosition>() > 2)
        {
            positionRange = Mathf.Max(positions[1].Position.XZDistance(positions[2].Position), Trailer.WorkingWidth);
        }
        Field.SetWorkingMachines(this.Tractor);
        Field.SetWorkingMachines(this.Trailer);
        Field.SetStaff(this.Staff);
    }

    /// <summary>
    /// Main job sequence: wait for the player's choice, gather the machines, drive to the field,
    /// visit each stop and pick up nearby items, unload when full, then unload, park, clean up the
    /// field and go home.
    /// </summary>
    private IEnumerator Coroutine()
    {
        yield return new WaitWhile(() => waitForPlayerChoice);

        // Declined: the field is left in the Bales state and the call ends without using any
        // machine.
        if (!sellFromField)
        {
            Field.State = FieldState.Bales;
            LogisticManager.Instance.Unregister(this);
            FinishCall();
            ClearCall();
            yield break;
        }
        Staff.IsBusy = true;
        Tractor.IsBusyExecutingCall = true;
        Trailer.IsBusyExecutingCall = true;
        yield return new WaitForSeconds(GameManager.WaitingBeforeStaffBreak);
        this.Staff.BreakCoroutines(true);
        yield return this.Staff.ClearTool();
        yield return this.Staff.ExitCurrentBuildingCoroutine();
        this.Staff.TooltipAbove.Add("machines");
        yield return this.Staff.GoCollectMachinesCoroutine(new List<Machine>
        {
            Tractor,
            Trailer
        });
        this.Staff.TooltipAbove.Remove("machines");
        this.Staff.TooltipAbove.Add("plant");
        // When the worker is off the field, they drive straight to the first stop. Otherwise they
        // just drive onto the field.
        if (!Staff.IsOnBounds(Field.GetBounds()) && ShouldWork)
        {
            yield return this.Staff.DriveToFieldCoroutine(Field, new Vector3?(GetNextPosition().Position));
        }
        else
        {
            yield return this.Staff.DriveToFieldCoroutine(Field);
        }

        // Collected bales are parented here; its child count is the load shown on the trailer.
        Transform haySocketTransform = Trailer.transform.Find("spawn");
        if (IsSelfLoadingTrailer)
        {
           haySocketTransform = Trailer.transform.Find("haysocket");
        }

        // Each pass takes the next stop, drives there, and starts pickup coroutines for items
        // within range.
        while (ShouldWork)
        {
            FieldPosition position = GetNextPosition(true);
            yield return Staff.MachineMovementCoroutine(position.Position, false, GraphMaskExt.Vehicles, Vehicle.APPROXIMATION_CLOSE, false);

            // Targets are copied into a separate list first, and only then are the pickups started
            // on the trailer.
            if(Field.Bales != null && Field.Bales.Any())
            {
                List<Bale> bales = new List<Bale>();
                foreach (Bale bale in Field.Bales)
                {
                    // Items up to positionRange + 0.1 away count as in range. For example, with a
                    // range of 4, a bale 4.05 away is taken.
                    if((position.Position.XZDistance(bale.transform.position) - 0.1f) > positionRange)
                    {
                        continue;
                    }

                    if (IsInterrupted)
                    {
                        break;
                    }

                    bales.Add(bale);
                }
                // Each pickup runs as its own coroutine, so the tractor moves on while earlier
                // pickups finish after their delay.
                foreach (Bale bale in bales)
                {
                    Trailer.StartCoroutine(CollectBalesCoroutine(Tractor.GetDelayByVelocity(Trailer.WorkPoint.transform.position), bale, haySocketTransform));
                }
            }
           
            if (Field.HayPiles != null && Field.HayPiles.Any())
            {
                // Copied first because CollectHayPileCoroutine removes the pile from
                // Field.HayPiles before its first yield, and StartCoroutine runs that part at
                // once, which would break a live enumeration.
                List<HayPile> hayPiles = new List<HayPile>();
                foreach (HayPile hayPile in Field.HayPiles)
                {
                    if ((position.Position.XZDistance(hayPile.position) - 0.1f) > positionRange)
                    {
                        continue;
                    }
                    if (IsInterrupted)
                    {
                        break;
                    }

                    hayPiles.Add(hayPile);
                    
                }

                foreach (HayPile hayPile in hayPiles)
                {
                    Trailer.StartCoroutine(CollectHayPileCoroutine(Tractor.GetDelayByVelocity(Trailer.WorkPoint.transform.position), hayPile, haySocketTransform));
                }
            }



            FinishPosition(position);
            // IsFull is true only when bales remain on the field. The trailer then unloads and
            // drives back to the next stop before continuing.
            if (IsFull(haySocketTransform))
            {
                yield return ReturnResource(haySocketTransform);
                if (ShouldWork && !Staff.IsOnBounds(Field.GetBounds()))
                {
                    yield return Staff.DriveToFieldCoroutine(Field, new Vector3?(GetNextPosition().Position));
                }
            }
        }

        // The field state becomes BalingPaused while stops remain, for example after an
        // interruption, and Bales otherwise.
        Field.FinishCollectingBales(ArePositionsWaiting ? FieldState.BalingPaused : FieldState.Bales, true);
        yield return ReturnResource(haySocketTransform);

        Field.Bales.Clear();
        yield return Staff.DriveMachinesBackToParkings(new List<Machine>
        {
            this.Tractor,
            this.Trailer
        });
        this.Tractor.IsBusyExecutingCall = false;
        this.Trailer.IsBusyExecutingCall = false;
        // Lets an open delivery call for this field know that the sale from the field is done.
        if(deliveringResourcesCall != null)
        {
            deliveringResourcesCall.SetSellFromFieldDone();
        }

        yield return Staff.BackToHome(true);

        // After returning home, the field state is set again, and bales, hay and both hay
        // renderers are cleared so nothing is left to draw.
        Field.FinishCollectingBales(ArePositionsWaiting ? FieldState.BalingPaused : FieldState.Bales, true);
        if (Field.Bales != null)
        {
            Field.Bales.Clear();
        }

        if(Field.Hay != null)
        {
            Field.Hay.Clear();
            Field.HayPiles.Clear();
            if (Field.hayRenderer != null)
            {
                Field.hayRenderer.go.Clear();
                Field.hayRenderer.UpdateBuffers();
            }
            if(Field.haypileRenderer != null)
            {
                Field.haypileRenderer.go.Clear();
                Field.haypileRenderer.UpdateBuffers();
            }
        }

        yield return Staff.BackToHome(true);
        LogisticManager.Instance.Unregister(this);
        FinishCall();
        yield break;
    }

    /// <summary>
    /// Builds stops in a serpentine order over the bounds. Lines run along the field's along axis.
    /// Each line holds optional border stops at both ends and evenly spaced inner stops between
    /// them.
    /// </summary>
    protected List<FieldPosition> CreatePositions(Bounds bounds, Vector3 machineSize, bool switchStartPosition = false, float borderPositionsDistance = 0f)
    {
        List<FieldPosition> positions = new List<FieldPosition>();
        bool hasBorderPositions = borderPositionsDistance > 0f;
        // Along x, the footprint is swapped so its 4-unit length lies on x and its working width
        // on z.
        if (_listener.GetAlongAxis() == Vector3.right)
        {
            machineSize = new Vector3(machineSize.z, 0f, machineSize.x);
        }
        Vector3 halfSize = machineSize * 0.5f;
        if (_listener.GetAlongAxis() == Vector3.right)
        {
            // Example: a field 50 wide, a footprint length of 4 and a border of 10 give ceil((50 -
            // 2*(10+2))/4) = ceil(6.5) = 7 inner stops. A field narrower than 24 gives zero or
            // fewer, so only the border stops remain.
            int columnCount = Mathf.CeilToInt((bounds.size.x - 2f * (borderPositionsDistance + halfSize.x)) / machineSize.x);
            int rowCount = Mathf.CeilToInt(bounds.size.z / machineSize.z);
            // Border box covering the strip between the end stop and the first inner stop: 10 - 2
            // = 8 long and one row wide.
            Vector3 borderSize = new Vector3(borderPositionsDistance - halfSize.x, 0f, machineSize.z);
            for (int row = 0; row < rowCount; row++)
            {
                // Row centres stack from bounds.min.z. For example, with a width of 3, the centres
                // fall at min.z + 1.5, 4.5, 7.5 and so on.
                float rowZ = bounds.min.z + (float)row * machineSize.z + halfSize.z;
                // With switchStartPosition, odd rows run from max to min x, so the path turns back
                // at each row end.
                bool reversed = switchStartPosition && row % 2 == 1;
                float startX = reversed ? (bounds.max.x - halfSize.x) : (bounds.min.x + halfSize.x);
                float endX = reversed ? (bounds.min.x + halfSize.x) : (bounds.max.x - halfSize.x);
                // Inner stops start a border length in from the end stop. For example, the first
                // one forward sits at min.x + 2 + 10 + 2 = min.x + 14.
                float innerStartX = reversed ? (startX - borderPositionsDistance) : (startX + borderPositionsDistance);
                if (hasBorderPositions)
                {
                    Vector3 startPosition = new Vector3(startX, 0f, rowZ);
                    // A border stop carries two bounds: its own footprint, and the border box
                    // offset 1.5 footprint lengths toward the field's inside.
                    positions.Add(new FieldPosition(startPosition, new Bounds[]
                        {
                            new Bounds(startPosition, machineSize),
                            new Bounds(startPosition + new Vector3((machineSize.x + halfSize.x) * (float)(reversed ? -1 : 1), 0f, 0f), borderSize)
                        }));
                }
                // Inner stops advance one footprint length each, in the row's direction.
                for (int column = 0; column < columnCount; column++)
                {
                    float offset = (float)column * machineSize.x + halfSize.x;
                    float x = innerStartX + (float)(reversed ? -1 : 1) * offset;
                    Vector3 position = new Vector3(x, 0f, rowZ);
                    positions.Add(new FieldPosition(position, new Bounds[]
                        {
                            new Bounds(position, machineSize)
                        }));
                }
                if (hasBorderPositions)
                {
                    Vector3 endPosition = new Vector3(endX, 0f, rowZ);
                    positions.Add(new FieldPosition(endPosition, new Bounds[]
                        {
                            new Bounds(endPosition, machineSize),
                            new Bounds(endPosition + new Vector3((machineSize.x + halfSize.x) * (float)(reversed ? 1 : -1), 0f, 0f), borderSize)
                        }));
                }
            }
        }
        else
        {
            // Same layout with axes exchanged: columns of working width step along x, and stops
            // advance along z in 4-unit steps.
            int columnCount = Mathf.CeilToInt(bounds.size.x / machineSize.x);
            int rowCount = Mathf.CeilToInt((bounds.size.z - 2f * (borderPositionsDistance + halfSize.z)) / machineSize.z);
            Vector3 borderSize = new Vector3(machineSize.x, 0f, borderPositionsDistance - halfSize.z);
            for (int column = 0; column < columnCount; column++)
            {
                float columnX = bounds.min.x + (float)column * machineSize.x + halfSize.x;
                bool reversed = switchStartPosition && column % 2 == 1;
                float startZ = reversed ? (bounds.max.z - halfSize.z) : (bounds.min.z + halfSize.z);
                float endZ = reversed ? (bounds.min.z + halfSize.z) : (bounds.max.z - halfSize.z);
                float innerStartZ = reversed ? (startZ - borderPositionsDistance) : (startZ + borderPositionsDistance);
                if (hasBorderPositions)
                {
                    Vector3 startPosition = new Vector3(columnX, 0f, startZ);
                    positions.Add(new FieldPosition(startPosition, new Bounds[]
                        {
                            new Bounds(startPosition, machineSize),
                            new Bounds(startPosition + new Vector3(0f, 0f, (machineSize.z + halfSize.z) * (float)(reversed ? -1 : 1)), borderSize)
                        }));
                }
                for (int row = 0; row < rowCount; row++)
                {
                    float offset = (float)row * machineSize.z + halfSize.z;
                    float z = innerStartZ + (float)(reversed ? -1 : 1) * offset;
                    Vector3 position = new Vector3(columnX, 0f, z);
                    positions.Add(new FieldPosition(position, new Bounds[]
                        {
                            new Bounds(position, machineSize)
                        }));
                }
                if (hasBorderPositions)
                {
                    Vector3 endPosition = new Vector3(columnX, 0f, endZ);
                    positions.Add(new FieldPosition(endPosition, new Bounds[]
                        {
                            new Bounds(endPosition, machineSize),
                            new Bounds(endPosition + new Vector3(0f, 0f, (machineSize.z + halfSize.z) * (float)(reversed ? 1 : -1)), borderSize)
                        }));
                }
            }
        }
        return positions;
    }

    /// <summary>
    /// Removes the pile from the field list at once, so later stops cannot pick it again. After the
    /// delay, its collected resource is added to the trailer storage.
    /// </summary>
    private IEnumerator CollectHayPileCoroutine(float delay, HayPile hayPile, Transform parent)
    {
        
        if (spawnCollider == null)
        {
            spawnCollider = Trailer.gameObject.transform.Find("spawn").GetComponent<BoxCollider>();
        }

        Field.HayPiles.Remove(hayPile);

        yield return new WaitForEndOfFrame();
        yield return new WaitForSeconds(delay);

        Trailer.StoredResources.Add(Field.CollectHayPile(hayPile));
        numberOfItems++;
    }

    /// <summary>
    /// Stores the bale's resource right away. After the delay, the bale is parented to the socket
    /// and placed in a two-wide, two-layer stack.
    /// </summary>
    private IEnumerator CollectBalesCoroutine(float delay, Bale bale, Transform parent, bool remove = true)
    {
        if (spawnCollider == null)
        {
            spawnCollider = Trailer.gameObject.transform.Find("spawn").GetComponent<BoxCollider>();
        }
        
        // Runs before the first yield, in the same frame the coroutine was started from the loop
        // in Coroutine.
        Trailer.StoredResources.Add(Field.CollectBale(bale, remove));
        
        yield return new WaitForEndOfFrame();
        yield return new WaitForSeconds(delay);
       
        numberOfItems++;
        // Child count before reparenting is this bale's slot index.
        int number = parent.childCount;
        bale.transform.SetParent(parent);
        int layer = 0;

        // From 22 children on, slots start again from 0, so later bales overlap earlier ones.
        if (number >= 22)
            number = 0;

        if (number >= 12)
        {
            layer = 1;
            number -= 12;
        }

        // Example with a collider z size of 10: slot 5 gives x -0.6, z 5 - 0.75 - 2*1.5 = 1.25, y
        // 0.75. Slot 14 becomes layer 1, slot 2, giving x 0.6, z 1.9, y 1.6.
        float posX = number % 2 == 1 ? -0.6f : 0.6f;
        float posZ = (spawnCollider.size.z / 2) - 0.75f - (number / 2 * 1.5f) - layer * 0.85f;
        float posY = layer * 0.85f + 0.75f;
        // Keeps the height between 0 and 1.8; both layer values already fall inside this range.
        posY = Mathf.Clamp(posY, 0, 1.8f);
        bale.transform.localPosition = Vector3.zero + new Vector3(posX, posY, posZ);
        bale.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
    }

    /// <summary>
    /// Full means more than 22 bales are on the socket, and it counts only while bales are still on
    /// the field.
    /// </summary>
    private bool IsFull(Transform parent)
    {
        int number = parent.childCount;   
        if(Field.Bales != null && Field.Bales.Any() && number > 22)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unloads until the trailer is empty, one resource type per pass, with at most 100 passes. The
    /// largest stored resource goes to the nearest warehouse with room. Without one, it is handed
    /// to a delivery call for this field.
    /// </summary>
    private IEnumerator ReturnResource(Transform haySocketTransform)
    {
        int count = 0;

        while (this.Trailer.StoredResources.HasAny)
        {
            Resource resourceToMove = this.Trailer.StoredResources.MaxStoredResource().Resource;
            // Searched from the tractor, passing true; the fallback below searches from the staff
            // member, passing false.
            var closestWarehouseForResource = LogisticManager.Instance.GetClosestWarehouseForResource(resourceToMove, this.Tractor.transform.position, true, 0f);
            if (closestWarehouseForResource != null)
            {
                yield return this.Staff.DriveToBuildingCoroutine(closestWarehouseForResource);
                yield return new WaitForSeconds(3f);
                float amountTaken = this.Trailer.StoredResources.Move(closestWarehouseForResource.StoredResources, resourceToMove);
                if (haySocketTransform.childCount > 0)
                {
                    MonoBehaviourHelpers.RemoveAllChilds(haySocketTransform);
                }
            }
            else
            {
                // An existing delivery call for this field is reused, so repeated unloads do not
                // register duplicates.
                deliveringResourcesCall = LogisticManager.Instance.Calls.Where(item => item is DeliveringResourcesCall).
                    Cast<DeliveringResourcesCall>().Where(item => ((DeliveringResourcesCall)item)._field == this.Field).FirstOrDefault();
                if(deliveringResourcesCall == null)
                {
                    WarehouseBuilding targetWarehouse = LogisticManager.Instance.GetClosestWarehouseForResource(resourceToMove, this.Staff.transform.position, false, 0f);
                    if (targetWarehouse == null)
                    {
                        // If no warehouse is found, the first warehouse building is used as the
                        // target.
                        targetWarehouse = GameManager.Buildings.Where(item => item is WarehouseBuilding).FirstOrDefault() as WarehouseBuilding;
                    }
                    deliveringResourcesCall = LogisticManager.Instance.Register<DeliveringResourcesCall>(DeliveringResourcesCall.Create(targetWarehouse, null, null, this.Field, 0f), 0);
                }
                
                // Pulls forward by four trailer collider lengths (2z + 2z), making room for the
                // delivery vehicle.
                yield return this.Staff.MachineMovementCoroutine(this.Staff.transform.position + this.Trailer.transform.forward * (this.Trailer.Collider.size.z * 2f + this.Trailer.Collider.size.z * 2f), false, GraphMaskExt.Vehicles, Vehicle.APPROXIMATION_CLOSE, false);

                // The handover happens only once the delivery call reports it is waiting for
                // resources.
                yield return new WaitUntil(() => deliveringResourcesCall.WaitingForResources);
                deliveringResourcesCall.Vehicle.StoredResources.Add(this.Trailer.StoredResources.Take2(this.Trailer.StoredResources.Resource), true);
                if (haySocketTransform.childCount > 0)
                {
                    MonoBehaviourHelpers.RemoveAllChilds(haySocketTransform);
                }
            }
            count++;

            if (count >= 100)
                break;
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// Snapshot for saving; Model.GetCall rebuilds the call through the loading constructor.
    /// </summary>
    public override Call.Model GetModel()
    {
        return new Model(this);
    }

    /// <summary>
    /// Saved form: the base position data plus the ids of the field, staff, tractor and trailer. An
    /// id stays unset when its object was null.
    /// </summary>
    [Serializable]
    public new class Model : FieldPositionsCall.Model
    {
        public Guid FieldId;

        public Guid StaffId;

        public Guid VehicleId;

        public Guid MachineId;

        public Model()
        {
        }

        public Model(CollectingBalesCall call) : base(call)
        {
            if (call.Field != null)
            {
                FieldId = call.Field.Id;
            }
            if (call.Staff != null)
            {
                StaffId = call.Staff.Id;
            }
            if (call.Tractor != null)
            {
                VehicleId = call.Tractor.Id;
            }
            if (call.Trailer != null)
            {
                MachineId = call.Trailer.Id;
            }
        }

        public override Call GetCall()
        {
            return new CollectingBalesCall(this);
        }
    }
}
