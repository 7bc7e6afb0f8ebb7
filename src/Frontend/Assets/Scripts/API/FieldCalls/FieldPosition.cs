// Written for the port: one stop of a FieldPositionsCall (where a machine or worker goes, and what it works there:
// plants, hay, a hay pile, a bale or areas). The original class was missing; its members come from its callers.
using System.Collections.Generic;
using Assets.Scripts;
using UnityEngine;

public class FieldPosition
{
    public Vector3 Position;
    public List<PlantMeshInfo> Plants = new List<PlantMeshInfo>();
    public List<Hay> Hay = new List<Hay>();
    public HayPile HayPile;
    public Bale Bale;
    private Bounds[] _areas;

    public FieldPosition()
    {
    }

    public FieldPosition(Vector3 position)
    {
        Position = position;
    }

    public FieldPosition(Vector3 position, Bounds[] areas)
    {
        Position = position;
        _areas = areas;
    }

    public FieldPosition(Vector3 position, HayPile hayPile)
    {
        Position = position;
        HayPile = hayPile;
    }

    public FieldPosition(Vector3 position, Hay hay)
    {
        Position = position;
        Hay.Add(hay);
    }

    public FieldPosition(Vector3 position, Bale bale)
    {
        Position = position;
        Bale = bale;
    }

    // The areas worked at this stop: the given ones, else the box around its plants.
    public Bounds[] Areas
    {
        get
        {
            if (_areas != null)
            {
                return _areas;
            }
            if (Plants.Count == 0)
            {
                return new Bounds[0];
            }
            var bounds = new Bounds(Plants[0].AbsolutePosition, Vector3.zero);
            foreach (var plant in Plants)
            {
                bounds.Encapsulate(plant.AbsolutePosition);
            }
            return new[] { bounds };
        }
    }

    public void AddHay(List<Hay> hay)
    {
        Hay.AddRange(hay);
    }

    // centerPosition: the stop moves to the middle of its plants (false when the caller places it).
    public void AddPlant(PlantMeshInfo plant, bool centerPosition)
    {
        Plants.Add(plant);
        if (centerPosition)
        {
            var sum = Vector3.zero;
            foreach (var p in Plants)
            {
                sum += p.AbsolutePosition;
            }
            Position = sum / Plants.Count;
        }
    }
}
