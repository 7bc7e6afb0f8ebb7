/*
 * Splits an area's work into a queue of world positions that staff or machines visit one at a
 * time. Subclasses build the list with the grid or plant-group helpers and feed it through
 * AddPositions. Workers then pull positions with GetPosition or GetClosestPosition, which move
 * each entry from the waiting list to the taken list. FinishPosition reports progress to the Field
 * and fires OnFinishedAllPositions once the last popped position is finished. The nested Model
 * saves both lists and the staff ids, and the Model constructor rebuilds the call from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using UnityEngine;

[System.Serializable]
public class PositionsCall : Call
{
    /// <summary>
    /// Each listener supplies the axis its work runs along; the grid builders and
    /// GetClosestPosition only test whether it equals Vector3.right.
    /// </summary>
    public new interface Listener : Call.Listener { Vector3 GetAlongAxis(); }

    private readonly Listener _listener;

    private readonly List<Vector3> _positionsWaiting;
    private readonly List<Vector3> _positionsTaken;

    /// <summary>
    /// Set only when a pop empties the waiting list, so FinishPosition can tell that the final
    /// position is done.
    /// </summary>
    private Vector3 _lastPoppedPosition;
    
    /// <summary>
    /// Set only when restored from a save; subclasses read it to replay saved progress.
    /// </summary>
    protected Model _loadModel;
    
    public Field Field;

    private GlasshouseBuilding _glasshouseBuilding;

    protected PositionsCall(Listener listener) : base(listener)
    {
        _listener = listener;
        _positionsWaiting = new List<Vector3>();
        _positionsTaken = new List<Vector3>();

        // Both casts yield null when the listener is some other type, so every use of Field is
        // null-checked.
        Field = _listener as Field;
        _glasshouseBuilding = _listener as GlasshouseBuilding;
    }

    protected PositionsCall(Listener listener, Resource resource) : base(listener, resource)
    {
        _listener = listener;
        _positionsWaiting = new List<Vector3>();
        _positionsTaken = new List<Vector3>();

        Field = _listener as Field;
        _glasshouseBuilding = _listener as GlasshouseBuilding;
    }

    /// <summary>
    /// Restores a saved call, keeping only staff that still exist and are free for this call, and
    /// claims them through UsedObjects.
    /// </summary>
    public PositionsCall(Model model) : base(model)
    {
        if (model.StaffIds != null)
        {
            StaffList = new List<Staff>();
            foreach (var staffId in model.StaffIds)
            {
                var staff = LogisticManager.Instance.Staff.FirstOrDefault(s => s.Id == staffId);
                if (staff != null && LogisticManager.Instance.IsObjectFreeForCall(staff.Id, this))
                {
                    StaffList.Add(staff);
                    UsedObjects.Add(staffId);
                }
            }
        }
        
        _listener = ListenerObject as Listener;

        Field = _listener as Field;
        // The saved lists are used directly, so this call and its model share the same list
        // objects.
        _positionsWaiting = model.PositionsWaiting;
        _positionsTaken = model.PositionsTaken;

        _loadModel = model;

        // Without a listener or any usable staff the restored call is cancelled at once,
        // unregistered, and any staff it claimed are sent home; fertilizing-with-machines models
        // skip this and are left to their own subclass.
        if (ListenerObject == null || StaffList == null || StaffList.Count == 0)
        {
            if (model is FertilizingWithMachinesCall.Model)
            {
                return;
            }
            
            IsExecuted = true;
            IsInterrupted = true;
            LogisticManager.Instance.Unregister(this);
            if (StaffList != null)
            {
                foreach (var staff in StaffList)
                {
                    staff.IsBusy = false;
                    staff.BackToHome();
                }
            }
        }
    }
    
    /// <summary>
    /// Fraction of positions already handed out, e.g. 3 taken and 9 waiting gives 0.25.
    /// </summary>
    public float Progress => (float)_positionsTaken.Count / (_positionsTaken.Count + _positionsWaiting.Count);
    protected float Done => (float)PositionsTakenCount / (PositionsWaitingCount + PositionsTakenCount);
    
    public List<Vector3> PositionsWaiting => _positionsWaiting;
    public int PositionsWaitingCount => _positionsWaiting.Count;
    public bool ArePositionsWaiting => _positionsWaiting.Count > 0;
    
    public List<Vector3> PositionsTaken => _positionsTaken;
    public bool ArePositionsTaken => _positionsTaken.Count > 0;
    public int PositionsTakenCount => _positionsTaken.Count;

    /// <summary>
    /// Rewrites each entry of the caller's list in place, replacing y with the terrain height,
    /// before appending the whole list to the waiting queue.
    /// </summary>
    public void AddPositions(List<Vector3> positions)
    {
        for (var i = 0; i < positions.Count; i++)
        {
            positions[i] = new Vector3(positions[i].x, TerrainGenerator.SampleHeight(positions[i]), positions[i].z);
        }
        _positionsWaiting.AddRange(positions);
    }

    /// <summary>
    /// Returns the first waiting position; with dontTakeFromQueue true it only peeks and leaves
    /// both lists unchanged.
    /// </summary>
    public Vector3? GetPosition(bool dontTakeFromQueue = false)
    {
	    if (_positionsWaiting == null || _positionsWaiting.Count == 0)
	    {
		    return null;
	    }
	    var pos = _positionsWaiting[0];

	    if (!dontTakeFromQueue)
	    {
		    _positionsTaken.Add(pos);
		    _positionsWaiting.RemoveAt(0);
        }
        if(_positionsWaiting.Count == 0)
        {
            _lastPoppedPosition = pos;
        }
        return pos;
    }

    /// <summary>
    /// Picks the waiting position nearest to currentPosition by the axis-aware distance, removes it
    /// from the queue and returns it shifted by half a unit in x and z.
    /// </summary>
    public Vector3? GetClosestPosition(Vector3 currentPosition, Listener listener)
    {
	    if (_positionsWaiting == null || _positionsWaiting.Count == 0)
	    {
		    return null;
	    }

	    var closestIndex = 0;

	    // The two axis indices swap depending on whether the listener works along Vector3.right.
	    var returnAlongAxis = listener.GetAlongAxis() == Vector3.right ? 2 : 1;
	    var alongAxis = listener.GetAlongAxis() == Vector3.right ? 1 : 2;

	    // Queued positions are half a unit off the returned ones, so the worker position is
	    // shifted into the same frame before comparing and the result is shifted back on return.
	    currentPosition -= new Vector3(.5f, 0, .5f);
	    for (var i = 1; i < _positionsWaiting.Count; i++)
	    {
		    // The comparison is strict, so on a tie the earlier entry in the queue wins.
		    if (currentPosition.XZManhattanDistance(_positionsWaiting[i], alongAxis, returnAlongAxis) < currentPosition.XZManhattanDistance(_positionsWaiting[closestIndex], alongAxis, returnAlongAxis))
		    {
			    closestIndex = i;
		    }
	    }

	    var pos = _positionsWaiting[closestIndex];

	    _positionsTaken.Add(pos);
	    _positionsWaiting.RemoveAt(closestIndex);

	    if (_positionsWaiting.Count == 0)
	    {
		    _lastPoppedPosition = pos;
	    }
	    return pos + new Vector3(.5f, 0, .5f);
    }

    public void FinishPosition(Vector3 position)
    {
        // Uses Unity's Vector3 equality, which matches vectors that are only approximately equal.
        if (position == _lastPoppedPosition)
        {
            OnFinishedAllPositions();
        }
        if (Field != null)
        {
	        Field.SetProgress(Progress);
        }
    }

    /// <summary>
    /// Hook for subclasses; it runs when the last popped position is finished.
    /// </summary>
    public virtual void OnFinishedAllPositions()
    { }

    /// <summary>
    /// Flattens all groups' plant positions into one list, taking them as stored without adding the
    /// group object's position.
    /// </summary>
    protected List<Vector3> CreatePositionsByGroups(PlantCombinedMeshInfo[] groups)
    {
        var positions = new List<Vector3>();
        for (var i = 0; i < groups.Length; i++)
        {
            for (var j = 0; j < groups[i].Plants.Count; j++)
            {
                positions.Add(groups[i].Plants[j].Position);
            }
        }
        return (positions);
    }

    /// <summary>
    /// Keeps one inner list per group and converts each plant to world space by adding the group
    /// object's position; yellow debug lines mark each point for 600 seconds.
    /// </summary>
    protected List<List<Vector3>> CreateGroupedPositionsByGroups(PlantCombinedMeshInfo[] groups)
    {
        var positions = new List<List<Vector3>>();
        for (var i = 0; i < groups.Length; i++)
        {
            positions.Add(new List<Vector3>());
            for (var j = 0; j < groups[i].Plants.Count; j++)
            {
                var pos = groups[i].Object.transform.position + groups[i].Plants[j].Position;
                positions[i].Add(pos);
                Debug.DrawLine(pos, pos + Vector3.up * 5f, Color.yellow, 600f);
            }
        }
        return (positions);
    }

    /// <summary>
    /// Square machine shortcut: the size is used for both footprint dimensions.
    /// </summary>
    protected List<Vector3> CreateDistancedPositions(Bounds bounds, float machineSize, bool switchStartPosition = false, float borderPositionsDistance = 0)
    {
	    return CreateDistancedPositions(bounds, Vector2.one * machineSize, switchStartPosition, borderPositionsDistance);
    }

    /// <summary>
    /// Lays out a grid of cell centres covering bounds in lanes perpendicular to the work axis,
    /// optionally reversing odd lanes so the route snakes, and optionally adding an entry point and
    /// an exit point beyond each lane's ends.
    /// </summary>
    protected List<Vector3> CreateDistancedPositions(Bounds bounds, Vector2 machineSize, bool switchStartPosition = false, float borderPositionsDistance = 0)
    {
	    var alongAxis = _listener.GetAlongAxis() == Vector3.right;

	    var positions = new List<Vector3>();

	    if (alongAxis)
	    {
		    // With Vector3.right, machineSize.x is the lane spacing along z and machineSize.y the
		    // step along x; e.g. bounds 10x10 and size (3,4) give 3 columns, 4 rows and shiftX
		    // 0.5.
		    var doubleColumns = Mathf.CeilToInt(bounds.size.x / machineSize.y);
		    var rows = Mathf.CeilToInt(bounds.size.z / machineSize.x);
		    // Half the leftover width is subtracted from every lane coordinate, pulling the grid
		    // back so the lanes are not all flush with the min edge.
		    var shiftX = bounds.size.z % machineSize.x / 2f;
		    for (var i = 0; i < rows; i++)
		    {
			    // Odd lanes run backwards when switching is on, and their border points swap sides
			    // so the entry is nearest the previous lane's exit.
			    var shouldSwitch = switchStartPosition && i % 2 == 1;

				if (borderPositionsDistance > 0)
				{
					positions.Add(new Vector3(shouldSwitch ? bounds.max.x + borderPositionsDistance : bounds.min.x - borderPositionsDistance, 0, bounds.min.z + i * machineSize.x + machineSize.x * 0.5f - shiftX));
				}

                for (var j = 0; j < doubleColumns; j++)
                {
					var startZPosition = bounds.min.z + i * machineSize.x + machineSize.x * 0.5f - shiftX;
					var startXPosition = bounds.min.x + j * machineSize.y + machineSize.y * 0.5f;
				    if (shouldSwitch)
				    {
					    // Mirrors the column index, e.g. with 3 columns j = 0 maps to the last
					    // column.
					    startXPosition = bounds.min.x + (doubleColumns - 1 - j) * machineSize.y + machineSize.y * 0.5f;
				    }
					positions.Add(new Vector3(startXPosition, 0, startZPosition));
                }

				//borders
				if (borderPositionsDistance > 0)
				{
					positions.Add(new Vector3(shouldSwitch ? bounds.min.x - borderPositionsDistance : bounds.max.x + borderPositionsDistance, 0, bounds.min.z + i * machineSize.x + machineSize.x * 0.5f - shiftX));
				}
			}
	    }
	    else
	    {
		    // Without Vector3.right the lanes run along z, one per machineSize.x step in x.
		    var doubleColumns = Mathf.CeilToInt(bounds.size.x / machineSize.x);
		    var rows = Mathf.CeilToInt(bounds.size.z / machineSize.y);
		    var shiftX = bounds.size.x % machineSize.x / 2f;
		    for (var i = 0; i < doubleColumns; i++)
		    {
			    var shouldSwitch = switchStartPosition && i % 2 == 1;

			    if (borderPositionsDistance > 0)
			    {
				    positions.Add(new Vector3(bounds.min.x + i * machineSize.x + machineSize.x * 0.5f - shiftX, 0, shouldSwitch ? bounds.max.z + borderPositionsDistance : bounds.min.z - borderPositionsDistance));
			    }

			    for (var j = 0; j < rows; j++)
			    {
				    var startXPosition = bounds.min.x + i * machineSize.x + machineSize.x * 0.5f - shiftX;
				    var startZPosition = bounds.min.z + j * machineSize.y + machineSize.y * 0.5f;
				    if (shouldSwitch)
				    {
					    startZPosition = bounds.min.z + (rows - 1 - j) * machineSize.y + machineSize.y * 0.5f;
				    }
				    positions.Add(new Vector3(startXPosition, 0, startZPosition));
			    }

			    //borders
			    if (borderPositionsDistance > 0)
			    {
				    positions.Add(new Vector3(bounds.min.x + i * machineSize.x + machineSize.x * 0.5f - shiftX, 0, shouldSwitch ? bounds.min.z - borderPositionsDistance : bounds.max.z + borderPositionsDistance));
			    }
			}
	    }

	    return positions;
    }

	/// <summary>
	/// Variant where border points sit exactly on the bounds edge and the interior cells start
	/// borderPositionsDistance in from min, with the lane count reduced by that distance; there is
	/// no leftover shift.
	/// </summary>
	protected List<Vector3> CreateDistancedPositions2(Bounds bounds, Vector2 machineSize, bool switchStartPosition = false, float borderPositionsDistance = 0)
	{
		var alongAxis = _listener.GetAlongAxis() == Vector3.right;
		var positions = new List<Vector3>();

		if (alongAxis)
		{
		    // E.g. size.x 10, border 2 and step 4 give ceil(8 / 4) = 2 columns starting at min.x +
		    // 2 + 2.
		    var doubleColumns = Mathf.CeilToInt((bounds.size.x - borderPositionsDistance) / machineSize.y);
		    var rows = Mathf.CeilToInt(bounds.size.z / machineSize.x) ;
		    for (var i = 0; i < rows; i++)
		    {
			    var shouldSwitch = switchStartPosition && i % 2 == 1;

			    if (borderPositionsDistance > 0)
			    {
				    positions.Add(new Vector3(shouldSwitch ? bounds.max.x : bounds.min.x, 0, bounds.min.z + i * machineSize.x + machineSize.x * 0.5f));
			    }
				for (var j = 0; j < doubleColumns; j++)
			    {
				    var startZPosition = bounds.min.z + i * machineSize.x + machineSize.x * 0.5f;
				    var startXPosition = bounds.min.x + borderPositionsDistance + j * machineSize.y + machineSize.y * 0.5f;
				    if (shouldSwitch)
				    {
					    startXPosition = bounds.min.x + borderPositionsDistance + (doubleColumns - 1 - j) * machineSize.y + machineSize.y * 0.5f;
				    }
				    positions.Add(new Vector3(startXPosition, 0, startZPosition));
			    }

			    //borders
			    if (borderPositionsDistance > 0)
			    {
				    positions.Add(new Vector3(shouldSwitch ? bounds.min.x : bounds.max.x, 0, bounds.min.z + i * machineSize.x + machineSize.x * 0.5f));
			    }
			}
		}
		else
		{
		    var doubleColumns = Mathf.CeilToInt(bounds.size.x / machineSize.x);
		    var rows = Mathf.CeilToInt((bounds.size.z - borderPositionsDistance) / machineSize.y);
		    for (var i = 0; i < doubleColumns; i++)
		    {
			    var shouldSwitch = switchStartPosition && i % 2 == 1;

			    if (borderPositionsDistance > 0)
			    {
				    positions.Add(new Vector3(bounds.min.x + i * machineSize.x + machineSize.x * 0.5f, 0, shouldSwitch ? bounds.max.z : bounds.min.z));
			    }
			    for (var j = 0; j < rows; j++)
			    {
				    var startXPosition = bounds.min.x + i * machineSize.x + machineSize.x * 0.5f;
				    var startZPosition = bounds.min.z + borderPositionsDistance + j * machineSize.y + machineSize.y * 0.5f;
				    if (shouldSwitch)
				    {
					    startZPosition = bounds.min.z + borderPositionsDistance + (rows - 1 - j) * machineSize.y + machineSize.y * 0.5f;
				    }
				    positions.Add(new Vector3(startXPosition, 0, startZPosition));
			    }

			    //borders
			    if (borderPositionsDistance > 0)
			    {
				    positions.Add(new Vector3(bounds.min.x + i * machineSize.x + machineSize.x * 0.5f, 0, shouldSwitch ? bounds.min.z : bounds.max.z));
			    }
			}
		}

		return positions;
	}
	public Field GetField()
    {
	    return _listener as Field;
    }

    /// <summary>
    /// True while the call is not interrupted and positions remain.
    /// </summary>
    protected bool ShouldWork => !IsInterrupted && ArePositionsWaiting;

    [System.Serializable]
	public class Model : Call.Model
	{
		public List<Vector3> PositionsWaiting;
		public List<Vector3> PositionsTaken;
		public List<Guid> StaffIds;

		public Model()
		{ }

        /// <summary>
        /// Stores the live lists by reference and the staff ids; a null StaffList becomes an empty
        /// id list.
        /// </summary>
        public Model(PositionsCall positionsCall) : base(positionsCall)
        {
	        PositionsWaiting = positionsCall._positionsWaiting;
	        PositionsTaken = positionsCall._positionsTaken;
	        if (positionsCall.StaffList != null)
	        {
		        StaffIds = positionsCall.StaffList.Select(s => s.Id).ToList();
            }
	        else
	        {
		        StaffIds = new List<Guid>();
	        }
        }
	}
}
