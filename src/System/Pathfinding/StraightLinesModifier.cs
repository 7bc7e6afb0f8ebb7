/*
 * Thins a path's vectorPath so that it keeps points near changes of direction and drops most
 * points along straight runs. It keeps the point before each turn and the next five, and it always
 * ends with the last point.
 */
using System.Collections.Generic;
using Pathfinding;
using UnityEngine;

public class StraightLinesModifier : MonoModifier
{
	public override int Order
	{
		get
		{
			return 1;
		}
	}

	public override void Apply(Path p)
	{
		if (p.vectorPath.Count == 0) { return; }

		List<Vector3> newPath = new List<Vector3>();

		Vector3 lastDirection = Vector3.zero;

		int offset = 0;

		for (int i = 1; i < p.vectorPath.Count; i++)
		{
			Vector3 dir = (p.vectorPath[i] - p.vectorPath[i - 1]).normalized;

			if (Extensions.Distance(dir, lastDirection) > 0.1f)
			{
				newPath.Add(p.vectorPath[i - 1]);
				// Offset 5 keeps the current point and the four after it, because it is
				// decremented after every test.
				offset = 5;
			}

			if (offset > 0)
			{
				newPath.Add(p.vectorPath[i]);
			}
			offset--;

			lastDirection = dir;
		}

		newPath.Add(p.vectorPath[p.vectorPath.Count - 1]);

		p.vectorPath = newPath;
	}
}
