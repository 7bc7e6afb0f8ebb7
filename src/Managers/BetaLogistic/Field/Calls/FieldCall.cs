// Written for the port: the base of the calls that work a field plant by plant (sowing, harvesting,
// spraying, watering) and of FieldPositionsCall. The original class was missing; its members come from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using UnityEngine;

public class FieldCall : Call
{
    // Side of the square cells a worker takes at once when working by area (sowing grain, spraying, watering).
    private const float CellSize = 2f;

    public interface Listener : Call.Listener
    {
        PlantCombinedMeshInfo[] GetPlantGroups();
        SeedResource GetSeedResource();
        Vector3 GetAlongAxis();
    }

    protected Listener _listener;
    protected Model _loadModel;
    protected List<PlantMeshInfo> _plantsWaiting = new List<PlantMeshInfo>();
    protected List<Bounds> _waitingBounds = new List<Bounds>();
    private readonly HashSet<PlantMeshInfo> _plantsDone = new HashSet<PlantMeshInfo>();
    private readonly HashSet<PlantMeshInfo> _plantsReserved = new HashSet<PlantMeshInfo>();
    private readonly List<(PlantMeshInfo plant, Vector3 from)> _plantsTaken = new List<(PlantMeshInfo, Vector3)>();
    private bool _cellsGiven;
    private int _plantsCount;

    public DeliveringResourcesCall deliveringResourcesCall;

    public Field Field { get; protected set; }

    protected FieldCall()
    {
    }

    protected FieldCall(Listener listener) : base(listener)
    {
        _listener = listener;
        Field = listener as Field;
    }

    protected FieldCall(Listener listener, Resource resource) : base(listener, resource)
    {
        _listener = listener;
        Field = listener as Field;
    }

    public FieldCall(Model model) : base(model)
    {
        _loadModel = model;
        _listener = ListenerObject as Listener;
        Field = ListenerObject as Field;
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
    }

    protected Resource Resource
    {
        get { return resource; }
        set { resource = value; }
    }

    protected Call.Listener CallListener => ListenerObject;

    // A finished plant stays in _plantsWaiting until its caller takes it off (the area loops remove it by index
    // after FinishPlant, the harvest loops leave it): done plants are not waiting.
    public bool ArePlantsWaiting => _plantsWaiting.Any(p => !_plantsDone.Contains(p));

    public int PlantsWaitingCount => _plantsWaiting.Count(p => !_plantsDone.Contains(p));

    public float Progress => _plantsCount == 0 ? 0f : 1f - (float)PlantsWaitingCount / _plantsCount;

    protected bool ShouldWork => !IsInterrupted && ArePlantsWaiting && _listener != null;

    public Field GetField()
    {
        return Field;
    }

    // Collects the plants of the field as the work to do.
    public override void Execute()
    {
        base.Execute();
        _plantsWaiting.Clear();
        _plantsReserved.Clear();
        var groups = _listener != null ? _listener.GetPlantGroups() : null;
        if (groups != null)
        {
            foreach (var group in groups)
            {
                if (group != null && group.Plants != null)
                {
                    _plantsWaiting.AddRange(group.Plants.Where(p => !_plantsDone.Contains(p)));
                }
            }
        }
        _plantsCount = _plantsWaiting.Count + _plantsDone.Count;
        SplitGroup();
    }

    // Splits the waiting plants into the cells that workers take one at a time.
    protected void SplitGroup()
    {
        _waitingBounds.Clear();
        var cells = new HashSet<(int, int)>();
        foreach (var plant in _plantsWaiting)
        {
            var cell = CellOf(plant.AbsolutePosition);
            if (cells.Add(cell))
            {
                _waitingBounds.Add(CellBounds(cell, plant.AbsolutePosition.y));
            }
        }
    }

    // The waiting plant closest to the position. take: it leaves the waiting list now, until GetNextBounds gives its
    // cell; reserve: other workers skip it until FinishPlant.
    protected PlantMeshInfo GetNextPlant(Vector3 position, bool take = true, bool reserve = false)
    {
        PlantMeshInfo closest = null;
        var closestDistance = float.MaxValue;
        foreach (var plant in _plantsWaiting)
        {
            if (_plantsReserved.Contains(plant) || _plantsDone.Contains(plant))
            {
                continue;
            }
            var distance = XZSqrDistance(plant.AbsolutePosition, position);
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closest = plant;
            }
        }
        if (closest == null)
        {
            return null;
        }
        if (take)
        {
            _plantsWaiting.Remove(closest);
            _plantsTaken.Add((closest, position));
        }
        else if (reserve)
        {
            _plantsReserved.Add(closest);
        }
        return closest;
    }

    // The cell of the plant taken from the closest position (the worker's own), its taken plants back on the waiting
    // list for the cell's loop; else the closest cell that still holds waiting plants; it is taken off the list (a
    // worker puts it back if unfinished).
    protected Bounds? GetNextBounds(Vector3 position)
    {
        if (_plantsTaken.Count > 0)
        {
            _cellsGiven = true;
            var taken = _plantsTaken.OrderBy(t => XZSqrDistance(t.from, position)).First().plant;
            var cell = CellBounds(CellOf(taken.AbsolutePosition), taken.AbsolutePosition.y);
            _plantsWaiting.AddRange(_plantsTaken.Select(t => t.plant).Where(p => cell.Contains(p.AbsolutePosition)));
            _plantsTaken.RemoveAll(t => cell.Contains(t.plant.AbsolutePosition));
            return cell;
        }
        while (_waitingBounds.Count > 0)
        {
            var index = 0;
            for (var i = 1; i < _waitingBounds.Count; i++)
            {
                if (XZSqrDistance(_waitingBounds[i].center, position) < XZSqrDistance(_waitingBounds[index].center, position))
                {
                    index = i;
                }
            }
            var bounds = _waitingBounds[index];
            _waitingBounds.RemoveAt(index);
            if (_plantsWaiting.Any(p => !_plantsDone.Contains(p) && bounds.Contains(p.AbsolutePosition)))
            {
                return bounds;
            }
        }
        var plant = GetNextPlant(position, false);
        if (plant == null)
        {
            return null;
        }
        return CellBounds(CellOf(plant.AbsolutePosition), plant.AbsolutePosition.y);
    }

    protected void FinishPlant(PlantMeshInfo plant)
    {
        if (plant == null)
        {
            return;
        }
        _plantsReserved.Remove(plant);
        // Once cells are given, a worker may finish his plant while another worker got its cell: it stays taken.
        if (!_cellsGiven)
        {
            _plantsTaken.RemoveAll(t => t.plant == plant);
        }
        _plantsDone.Add(plant);
        if (Field != null)
        {
            Field.SetProgress(Progress);
        }
    }

    // Whether a warehouse can take the amount of the resource.
    protected bool GetClosestWarehouseForResource(Resource resource, float amount, bool checkCapacity = true)
    {
        var position = _listener != null && _listener.GetMonoBehaviour() != null ? _listener.GetMonoBehaviour().transform.position : Vector3.zero;
        return LogisticManager.Instance.GetClosestWarehouseForResource(resource, position, checkCapacity, amount) != null;
    }

    private static (int, int) CellOf(Vector3 position)
    {
        return (Mathf.FloorToInt(position.x / CellSize), Mathf.FloorToInt(position.z / CellSize));
    }

    private static Bounds CellBounds((int x, int z) cell, float height)
    {
        var center = new Vector3((cell.x + 0.5f) * CellSize, height, (cell.z + 0.5f) * CellSize);
        return new Bounds(center, new Vector3(CellSize, 1000f, CellSize));
    }

    private static float XZSqrDistance(Vector3 a, Vector3 b)
    {
        var dx = a.x - b.x;
        var dz = a.z - b.z;
        return dx * dx + dz * dz;
    }

    public override Call.Model GetModel()
    {
        return new Model(this);
    }

    [Serializable]
    public class Model : Call.Model
    {
        public Vector3[] PlantsDone;
        public Guid[] StaffIds;

        public Model()
        {
        }

        public Model(FieldCall call) : base(call)
        {
            PlantsDone = call._plantsDone.Select(p => p.AbsolutePosition).ToArray();
            if (call.StaffList != null)
            {
                StaffIds = call.StaffList.Where(s => s != null).Select(s => s.Id).ToArray();
            }
        }
    }
}
