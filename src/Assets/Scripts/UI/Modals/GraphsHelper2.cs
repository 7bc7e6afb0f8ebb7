// Written for the port (the original class was missing): the line graphs of the market and owners-building windows.
// It keeps each line mapped into its bounds (0..1 on both axes); nothing is drawn here.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GraphsHelper2 : MonoBehaviour
{
    private class Line
    {
        public List<Vector2> Points;
        public Color Color;
        public float Width;
    }

    private readonly List<Line> _lines = new List<Line>();
    private bool _economy;

    // Economy graphs (balance, reports) rather than market prices.
    public void IsEconomyGraph()
    {
        _economy = true;
    }

    public void Create(Rect bounds, List<Vector2> points, Color color, float width = 1f)
    {
        var w = bounds.width == 0f ? 1f : bounds.width;
        var h = bounds.height == 0f ? 1f : bounds.height;
        _lines.Add(new Line
        {
            Points = points.Select(p => new Vector2((p.x - bounds.x) / w, (p.y - bounds.y) / h)).ToList(),
            Color = color,
            Width = width
        });
    }

    public void Clear()
    {
        _lines.Clear();
    }
}
