/*
 * Keeps an ordered queue of target positions for a machine and builds that queue from a field's
 * plants, hay or hay piles. GenerateRowFieldsPositions fills _positionsWaiting itself, while the
 * hay and pile generators return lists that AddPositions can install. Callers take targets with
 * GetNextPosition and report each one with FinishPosition, which moves it into _positionsDone and
 * pushes Progress to the Field listener. Row routes group plants into rows, pack several rows per
 * pass and reverse direction on every other pass. Hay routes snake through non-empty cells, and
 * hay piles are visited nearest first. The nested Model saves both lists as plain vectors.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;


/**
 * A FieldCall which has positions for movement
 * Use these positions in the Updatefunction to go from one position to another
 * 
 * if you place a Machine on these positions, the idea is that this machine should reach the position
 * SHOULD, because thats the task of the GeneratePositionsFunction to generate them, including additional waypoints
 */
public class FieldPositionsCall : FieldCall {
    /// <summary>
    /// Redeclares Listener so that implementers of this one also satisfy FieldCall.Listener; it
    /// adds no members.
    /// </summary>
    public new interface Listener : FieldCall.Listener { }


    /// <summary>
    /// Queue of targets still to reach, where index 0 is the next one; GetNextPosition consumes it,
    /// and AddPositions or GenerateRowFieldsPositions replace its whole contents.
    /// </summary>
    protected List<FieldPosition> _positionsWaiting;
    /// <summary>
    /// Filled only through FinishPosition; here its count feeds Progress and its vectors go into
    /// the Model snapshot.
    /// </summary>
    protected List<FieldPosition> _positionsDone;
    /// <summary>
    /// Set by GetNextPosition when it removes the final waiting entry, so it holds the queue's last
    /// target.
    /// </summary>
    protected FieldPosition _lastPosition;
    /// <summary>
    /// Saved state handed to the Model constructor; while it is set, Execute copies its interrupted
    /// flag before running.
    /// </summary>
    protected Model _loadModel;

    /// <summary>
    /// The listener cast to Field, or null when the listener is another type or the parameterless
    /// or Model constructor was used; FinishPosition reports progress only when it is set.
    /// </summary>
    public Field _field;

    protected FieldPositionsCall()
    {
        _positionsWaiting = new List<FieldPosition>();
        _positionsDone = new List<FieldPosition>();
    }

    protected FieldPositionsCall(FieldCall.Listener listener) : base(listener)
    {
        _listener = listener;
        _positionsWaiting = new List<FieldPosition>();
        _positionsDone = new List<FieldPosition>();
        // The as cast gives null for a non-Field listener, which turns off progress reporting
        // without any error.
        _field = _listener as Field;
    }

    protected FieldPositionsCall(FieldCall.Listener listener, Resource resource) : base(listener, resource)
    {
        _listener = listener;
        _positionsWaiting = new List<FieldPosition>();
        _positionsDone = new List<FieldPosition>();
        _field = _listener as Field;
    }

    public FieldPositionsCall(Model model) : base(model)
    {
        _positionsWaiting = new List<FieldPosition>();
        _positionsDone = new List<FieldPosition>();
        // Only the model is kept here; _field is not set by this constructor.
        _loadModel = model;
    }

    /// <summary>
    /// Finished share of all known positions, e.g. 3 done and 9 waiting gives 3 / 12 = 0.25; with
    /// both lists empty the float division yields NaN.
    /// </summary>
    public float Progress => (float) _positionsDone.Count / (_positionsDone.Count + _positionsWaiting.Count);

    public override void Execute()
    {
        // Copies the saved interruption state before the base call runs, so a call restored from a
        // Model starts with the flag it was saved with.
        if(_loadModel != null)
        {
            IsInterrupted = _loadModel.IsInterrupted;
        }
        base.Execute();
    }

    public int PositionsWaitingCount => _positionsWaiting.Count;

    public int PositionsDoneCount => _positionsDone.Count;

    public bool ArePositionsWaiting => PositionsWaitingCount > 0;

    /// <summary>
    /// Work exists only when positions remain, the call is not interrupted and a listener is there
    /// to supply field data.
    /// </summary>
    public bool ShouldWork => ArePositionsWaiting && !IsInterrupted && _listener != null;

    public FieldPosition GetPosition(int index)
    {
        // An out-of-range index returns null instead of throwing; index 0 is the entry
        // GetNextPosition would return next.
        if (index < 0 || index > _positionsWaiting.Count - 1)
        {
            return null;
        }
        return _positionsWaiting[index];
    }

    public void AddPositions(List<FieldPosition> positions)
    {
        // Replaces the queue rather than appending to it, so earlier positions are dropped; the
        // done list is left as it is.
        _positionsWaiting.Clear();
        _positionsWaiting.AddRange(positions);
    }

    public FieldPosition GetNextPosition(bool remove = true)
    {
        if (_positionsWaiting.Count == 0)
        {
            return null;
        }

        // Peek mode leaves both the queue and _lastPosition unchanged.
        if (!remove)
        {
            return _positionsWaiting[0];
        }
        FieldPosition pos = _positionsWaiting[0];
        _positionsWaiting.RemoveAt(0);

        // Only the removal that empties the queue records _lastPosition.
        if (_positionsWaiting.Count == 0)
        {
            _lastPosition = pos;
        }

        return pos;
    }

    public void FinishPosition(FieldPosition position)
    {
        // Positions are appended in the order they are reported, with no check against the queue
        // or for duplicates, and Progress is recomputed each time.
        _positionsDone.Add(position);
        if(_field != null)
        {
            _field.SetProgress(Progress);
        }
    }

    protected void GenerateRowFieldsPositions(float machineWidth, float additionalWaypointsDistance = 7)
    {
        // convert machine width to amount of rows a machine can go at once - machine diameter / density
        int groupCount = (int)Mathf.Max(1f, Mathf.Round(machineWidth / _listener.GetSeedResource().Plant.DensityX));

        // Example: width 3 with DensityX 0.5 gives round(6) = 6 rows per pass, and width 0.2 gives
        // round(0.4) = 0, which is raised to 1.
        GenerateRowFieldsPositions(groupCount, additionalWaypointsDistance);
    }

    /// <summary>
    /// Chooses how many rows one pass covers. The machine width, clipped to the padded field, is
    /// divided by the larger plant density and then lowered, so that the field's rows split into
    /// passes of even size.
    /// </summary>
    protected int GetRowsCount(float machineWidth)
    {
        float padding = 0f;
        if(Field.Resource != null)
        {
            // Padding counts on both sides of the field, and grain plants add one extra unit.
            padding = Field.Resource.Plant.Padding * 2f;
            if(Field.Resource.Plant.IsGrain)
            {
                padding += 1;
            }
        }
        float usedMachineWidth = Mathf.Min(machineWidth, Field.Bounds.size.x - padding, Field.Bounds.size.z - padding);
        float density = Mathf.Max(Field.Resource.Plant.DensityX, Field.Resource.Plant.DensityY);
        float necessaryGroupCount = Mathf.Min(Field.Bounds.size.x - padding, Field.Bounds.size.z - padding) / density;
        // Whole rows the machine takes at once. If the machine is narrower than the density this
        // is 0, the float modulo below gives NaN, the branch is skipped and the result is clamped
        // to 1.
        float newGroupCount = Mathf.Floor(usedMachineWidth / density);

        // Example with 10 rows needed and 6 per pass: 10 % 6 = 4, then 6 - 4 = 2, which over
        // ceil(10 / 6) = 2 passes is 1, so each pass takes 5 rows. With 4 per pass: 10 % 4 = 2,
        // then 4 - 2 = 2, which over 3 passes is about 0.67, and 3.33 rounds back up to 4.
        float rest = necessaryGroupCount % newGroupCount;
        if(rest > 0f)
        {
            rest = newGroupCount - rest;
            float amount = Mathf.Ceil(necessaryGroupCount / newGroupCount);
            rest /= amount;
            newGroupCount -= rest;
        }
        return Mathf.Max(1, Mathf.CeilToInt(newGroupCount));
    }

    protected void GenerateRowFieldsPositions(int rowsCountPerFieldPosition, float additionalWaypointsDistance = 0, bool betweenplants = false)
    {
        // Clearing first means each call rebuilds the queue from the current plant groups.
        _positionsWaiting.Clear();
        // let the position start at the front or at the back of the field
        List<List<PlantMeshInfo>> rows = GetPlantsInARows(_listener.GetPlantGroups(), _listener.GetSeedResource().Plant);

        // Number of passes, e.g. 10 rows at 4 per pass gives ceil(2.5) = 3, and the last pass
        // holds 2 rows.
        int positionCount = Mathf.CeilToInt((float)rows.Count / rowsCountPerFieldPosition);

        // Flipped after each pass, so neighbouring passes run in opposite directions.
        bool fromBackSide = false;
        // Half the step from the second row's first plant to the first row's first plant.
        // GetPlantsInARows never returns empty rows, so [0] exists. It is passed on only when
        // betweenplants is true and is Vector3.zero otherwise.
        Vector3 offset = rows.Count > 1 ? (rows[0][0].AbsolutePosition - rows[1][0].AbsolutePosition) / 2f : Vector3.zero;
        for (int j = 0; j < positionCount; j++)
        {
            List<List<PlantMeshInfo>> rowGroup = new List<List<PlantMeshInfo>>();
            for (int i = 0; i < rowsCountPerFieldPosition; i++)
            {
                if (j * rowsCountPerFieldPosition + i >= rows.Count) // last group wasnt filled
                {
                    break;
                }
                rowGroup.Add(rows[j * rowsCountPerFieldPosition + i]);
            }

            _positionsWaiting.AddRange(GenerateFieldPositionsForRowsGroup(rowGroup, fromBackSide, rowsCountPerFieldPosition, additionalWaypointsDistance, betweenplants ? offset : Vector3.zero));
            fromBackSide = !fromBackSide;
        }
    }

    /// <summary>
    /// Turns one group of rows into ordered positions. The i-th position collects the i-th plant of
    /// every row, counted from the row end when fromBackSide is set, so one position spans the
    /// group across the travel axis.
    /// </summary>
    private List<FieldPosition> GenerateFieldPositionsForRowsGroup(List<List<PlantMeshInfo>> rows, bool fromBackSide, int necessaryRowCount, float additionalWaypointsDistance, Vector3 offset)
    {
        List<FieldPosition> fieldPositions = new List<FieldPosition>();
        // loop through all columns
        for (int j = rows.Max(row => row.Count), i = 0; i < j; i++)
        {
            FieldPosition position = new FieldPosition();
            for (int k = 0; k < rows.Count; k++)
            {
                // On back-side passes rows are aligned at their last plant; a shorter row adds
                // nothing to the columns it lacks.
                int n = fromBackSide ? rows[k].Count - 1 - i : i;
                if (n >= rows[k].Count || n < 0)
                {
                    continue;
                }
                // The flag is true only for full groups; a partial group gets its Position set
                // explicitly below.
                position.AddPlant(rows[k][n], rows.Count == necessaryRowCount);
            }

            // set the fieldposition to the right position directly if the row groups ended in an false count
            if (rows.Count != necessaryRowCount)
            {
                // For a partial group the position is placed as a full group's would be: from the
                // first row's plant it moves across the travel axis by (necessaryRowCount - 1) *
                // density * 0.5, e.g. 4 rows at 0.5 gives 0.75.
                if (_listener.GetAlongAxis() == Vector3.right)
                {
                    position.Position = position.Plants[0].AbsolutePosition + (Vector3.forward * (necessaryRowCount - 1) * _listener.GetSeedResource().Plant.DensityX * 0.5f) + offset;
                }
                else
                {
                    position.Position = position.Plants[0].AbsolutePosition + (Vector3.right * (necessaryRowCount - 1) * _listener.GetSeedResource().Plant.DensityY * 0.5f) + offset;
                }
            }

            // Before the first column an entry waypoint is added additionalWaypointsDistance
            // behind it on the travel axis, with the sign flipped on back-side passes. Along x
            // with 7, it sits at x - 7 going forward and at x + 7 going back.
            if (additionalWaypointsDistance > 0 && i == 0)
            {
                if (_listener.GetAlongAxis() == Vector3.right)
                {
                    fieldPositions.Add(new FieldPosition(position.Position + (Vector3.left * additionalWaypointsDistance * (fromBackSide ? -1 : 1)) + offset));
                }
                else
                {
                    fieldPositions.Add(new FieldPosition(position.Position + (Vector3.back * additionalWaypointsDistance * (fromBackSide ? -1 : 1)) + offset));
                }
            }

            fieldPositions.Add(position);
        }

        // An exit waypoint goes the same distance past the last position in the direction of
        // travel; both waypoints also get the offset added.
        if (additionalWaypointsDistance > 0)
        {
            if (_listener.GetAlongAxis() == Vector3.right)
            {
                fieldPositions.Add(new FieldPosition(fieldPositions[fieldPositions.Count - 1].Position + (Vector3.right * additionalWaypointsDistance * (fromBackSide ? -1 : 1)) + offset));
            }
            else
            {
                fieldPositions.Add(new FieldPosition(fieldPositions[fieldPositions.Count - 1].Position + (Vector3.forward * additionalWaypointsDistance * (fromBackSide ? -1 : 1)) + offset));
            }
        }

        return fieldPositions;
    }

    /// <summary>
    /// Splits all plants into rows. The first remaining plant seeds a row, every plant within
    /// PosVariation of it across the travel axis joins that row and leaves the pool, and this
    /// repeats.
    /// </summary>
    private List<List<PlantMeshInfo>> GetPlantsInARows(PlantCombinedMeshInfo[] groups, Plant plant)
    {
        // collect the plants in a list
        List<PlantMeshInfo> plants = GetPlants(groups);
        List<List<PlantMeshInfo>> allPlantsInRows = new List<List<PlantMeshInfo>>();
        // The loop is capped at the starting plant count; with a PosVariation that is not
        // negative, each round removes at least its seed plant, so the pool empties within that
        // cap.
        for (int i = 0, j = plants.Count; plants.Count > 0 && i < j; i++)
        {
            List<PlantMeshInfo> rowPlants = GetPlantsInARow(plants[0], plants, plant.PosVariation);
            if (rowPlants.Count > 0)
            {
                allPlantsInRows.Add(rowPlants);
            }
        }

        // Rows are sorted by the cross-axis coordinate of their first plant, so passes move across
        // the field from low to high z, or low to high x.
        if (_listener.GetAlongAxis() == Vector3.right)
        {
            allPlantsInRows = allPlantsInRows.OrderBy(p => p[0].AbsolutePosition.z).ToList();
        }
        else
        {
            allPlantsInRows = allPlantsInRows.OrderBy(p => p[0].AbsolutePosition.x).ToList();
        }

        return allPlantsInRows;
    }

    /// <summary>
    /// Collects each plant whose cross-axis coordinate (z when travelling along x, else x) lies
    /// within maxXDifference of the seed, the seed included. It removes them from the list passed
    /// in, and GetPlantsInARows relies on that to shrink its pool.
    /// </summary>
    private List<PlantMeshInfo> GetPlantsInARow(PlantMeshInfo plant, List<PlantMeshInfo> plants, float maxXDifference)
    {
        List<PlantMeshInfo> row = new List<PlantMeshInfo>();
        if (_listener.GetAlongAxis() == Vector3.right)
        {
            for (int i = 0; i < plants.Count; i++)
            {
                if (Mathf.Abs(plants[i].AbsolutePosition.z - plant.AbsolutePosition.z) <= maxXDifference)
                {
                    row.Add(plants[i]);
                    plants.RemoveAt(i);
                    // Steps back because RemoveAt moved the next plant into slot i.
                    i--;
                }
            }
            // Plants are sorted along the travel axis; this order is what the column index in
            // GenerateFieldPositionsForRowsGroup walks.
            row = row.OrderBy(p => p.AbsolutePosition.x).ToList();
        }
        else
        {
            for (int i = 0; i < plants.Count; i++)
            {
                if (Mathf.Abs(plants[i].AbsolutePosition.x - plant.AbsolutePosition.x) <= maxXDifference)
                {
                    row.Add(plants[i]);
                    plants.RemoveAt(i);
                    i--;
                }
            }
            row = row.OrderBy(p => p.AbsolutePosition.z).ToList();
        }

        return row;
    }

    /// <summary>
    /// Flattens the plants of all groups into a new list in group order, so row building can remove
    /// from it without changing the groups.
    /// </summary>
    private List<PlantMeshInfo> GetPlants(PlantCombinedMeshInfo[] groups)
    {
        List<PlantMeshInfo> plants = new List<PlantMeshInfo>();
        for (int i = 0; i < groups.Length; i++)
        {
            for (int j = 0; j < groups[i].Plants.Count; j++)
            {
                plants.Add(groups[i].Plants[j]);
            }
        }
        return plants;
    }

    /// <summary>
    /// Builds a back-and-forth route over hay. It uses bands of the given width along z, each cut
    /// into cells of the given length along x; each cell holding hay becomes one position at the
    /// cell centre with y = 0.
    /// </summary>
    protected List<FieldPosition> GenerateHayFieldPositionsZ(List<Hay> hay, float width, float length = 1)
    {
        List<List<Hay>> rows = GenerateHayRowsZ(hay, width);

        List<FieldPosition> rowsCallPositions = new List<FieldPosition>();
        float positionCount = Mathf.Ceil(_listener.GetBounds().size.x / length);
        float minX = _listener.GetBounds().min.x;
        float minZ = _listener.GetBounds().min.z;

        for (int j = 0; j < rows.Count; j++)
        {
            List<Hay> rowHayList = rows[j];
            List<FieldPosition> hayRowsCallPositions = new List<FieldPosition>();
            
            for (int i = 0; i < positionCount; i++)
            {
                // Example: with bounds min x 0 and length 2, cell i = 1 covers x from 2 up to but
                // not including 4, with its centre at x = 3; band j = 0 with width 4 is centred at
                // z = 2 above the minimum.
                FieldPosition hayPositions = new FieldPosition(new Vector3(minX + (i + 0.5f) * length, 0, minZ + (j + 0.5f) * width));                
                float xStart = minX + i * length;
                List<Hay> hays = rowHayList.Where(h => h.position.x >= xStart && h.position.x < xStart + length).ToList();

                // Cells without hay give no position, so the route skips bare areas.
                if (hays == null || hays.Count == 0)
                {
                    continue;
                }
                hayPositions.AddHay(hays);

                hayRowsCallPositions.Add(hayPositions);
            }
            // Reversing every second band makes the machine drive back along the next band instead
            // of returning to the start edge.
            if(j % 2 == 1)
            {
                hayRowsCallPositions.Reverse();
            }
            rowsCallPositions.AddRange(hayRowsCallPositions);
        }
                    
        return rowsCallPositions;
    }

    /// <summary>
    /// Same scheme as GenerateHayFieldPositionsZ with the axes swapped: bands across x and cells
    /// along z.
    /// </summary>
    protected List<FieldPosition> GenerateHayFieldPositionsX(List<Hay> hay, float width, float length = 1)
    {
        List<List<Hay>> rows = GenerateHayRowsX(hay, width);

        List<FieldPosition> rowsCallPositions = new List<FieldPosition>();
        float positionCount = Mathf.Ceil(_listener.GetBounds().size.z / length);
        float minX = _listener.GetBounds().min.x;
        float minZ = _listener.GetBounds().min.z;

        for (int j = 0; j < rows.Count; j++)
        {
            List<Hay> rowHayList = rows[j];
            List<FieldPosition> hayRowsCallPositions = new List<FieldPosition>();

            for (int i = 0; i < positionCount; i++)
            {
                FieldPosition hayPositions = new FieldPosition(new Vector3(minX + (j + 0.5f) * width, 0, minZ + (i + 0.5f) * length));
                float zStart = minZ + i * length;
                List<Hay> hays = rowHayList.Where(h => h.position.z >= zStart && h.position.z < zStart + length).ToList();

                if (hays == null || hays.Count == 0)
                {
                    continue;
                }
                hayPositions.AddHay(hays);

                hayRowsCallPositions.Add(hayPositions);
            }
            if (j % 2 == 1)
            {
                hayRowsCallPositions.Reverse();
            }
            rowsCallPositions.AddRange(hayRowsCallPositions);
        }

        return rowsCallPositions;
    }

    /// <summary>
    /// Cuts the hay into bands of the given width across the bounds in x. Bands are half-open, so
    /// hay on a border joins the higher band. Empty bands are kept so that band indices line up
    /// with band positions.
    /// </summary>
    protected List<List<Hay>> GenerateHayRowsX(List<Hay> hay, float width)
    {
        List<List<Hay>> rows = new List<List<Hay>>();

        float positionCount = Mathf.Ceil(_listener.GetBounds().size.x / width);
        float minX = _listener.GetBounds().min.x;

        for (int i = 0; i < positionCount; i++)
        {
            float rowStartX = minX + i * width;
            List<Hay> rowHayList = hay.Where(h => h.position.x >= rowStartX && h.position.x < rowStartX + width).ToList();
            rows.Add(rowHayList);
        }

        return rows;
    }

    /// <summary>
    /// Returns null when the listener is not a Field.
    /// </summary>
    public Field GetField()
    {
        return _listener as Field;
    }

    /// <summary>
    /// The band count is ceil(size.z / width), e.g. 10 / 3 gives 4 bands, with the last one
    /// reaching past the bounds.
    /// </summary>
    protected List<List<Hay>> GenerateHayRowsZ(List<Hay> hay, float width)
    {
        List<List<Hay>> rows = new List<List<Hay>>();
        
        float positionCount = Mathf.Ceil(_listener.GetBounds().size.z / width);
        float minZ = _listener.GetBounds().min.z;        

        for (int i = 0; i < positionCount; i++)
        {
            float rowStartZ = minZ + i * width;
            List<Hay> rowHayList = hay.Where(h => h.position.z >= rowStartZ && h.position.z < rowStartZ + width).ToList();
            rows.Add(rowHayList);
        }
                
        return rows;
    }

    /// <summary>
    /// Orders hay piles greedily by XZ distance, nearest first, starting from the bounds' minimum
    /// corner; each pile becomes one position at its own location. It works on a copy, so the
    /// caller's list is unchanged, and ties go to the pile listed first.
    /// </summary>
    protected List<FieldPosition> GenerateHayPileFieldPositions(List<HayPile> hay, float width, float length = 1)
    {
        List<FieldPosition> result = new List<FieldPosition>();

        List<HayPile> hayPiles = new List<HayPile>(hay);
        Vector3 startPosition = _listener.GetBounds().min;
        while (hayPiles.Any())
        {
            float distance = float.MaxValue;
            HayPile closest = null;
            foreach (HayPile pile in hayPiles)
            {
                float dist = Extensions.XZDistance(pile.position, startPosition);
                if (dist < distance)
                {
                    distance = dist;
                    closest = pile;
                }
            }
            startPosition = closest.position;
            result.Add(new FieldPosition(startPosition, closest));
            hayPiles.Remove(closest);
        }

        return result;
    }

    /// <summary>
    /// Serialisable snapshot of the call; it keeps only each position's vector, not its plants or
    /// hay.
    /// </summary>
    [Serializable]
    public class Model : FieldCall.Model
    {
        public Vector3[] PositionsWaiting;
        public Vector3[] PositionsDone;


        public Model()
        {
        }

        public Model(FieldPositionsCall call) : base(call)
        {
            // A null list leaves its array null rather than empty.
            if(call._positionsWaiting != null)
            {
                PositionsWaiting = call._positionsWaiting.Select(p => p.Position).ToArray();
            }
            if (call._positionsDone != null)
            {
                PositionsDone = call._positionsDone.Select(p => p.Position).ToArray();
            }
        }
    }
}
