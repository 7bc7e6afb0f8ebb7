/*
 * Declares a path-finding component that exposes a nullable found flag and a list of 2D points
 * through a virtual Find, plus a search node that carries its whole route and yields four
 * axis-aligned neighbours of its last point.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Assets.Scripts.AI
{
	[AddComponentMenu("Scripts/AI/PathFinder")]
	public class PathFinder : MonoBehaviour
	{
		public bool? PathFound { get; set; }

		public List<Vector2> Path { get; set; }

		protected bool MultipleFrames;

		protected Vector2 Start { get; set; }

		protected Vector2 End { get; set; }

		public virtual void Find(Vector2 from, Vector2 to, bool multipleFrames)
		{
		}
	}

	public class AStarNode
	{
		public AStarNode(Vector2 v)
		{
			Path = new List<Vector2> { v };
			Last = v;
		}

		/// <summary>
		/// Copies the parent's list instead of sharing it, so extending one child's path never
		/// changes the parent or its siblings.
		/// </summary>
		public AStarNode(AStarNode node, Vector2 v)
		{
			Path = new List<Vector2>();
			Path.AddRange(node.Path);
			Path.Add(v);
			Last = v;
		}

		public List<Vector2> Path;

		public Vector2 Last;

		public float F { get; set; }

		/// <summary>
		/// Yields neighbours in the order up, down, left, right, each size units from Last; from
		/// (0,0) with size 2 the first is (0,2).
		/// </summary>
		public IEnumerable<Vector2> GetChildren(int size = 1)
		{
			Vector2 last = Last;
			yield return last + Vector2.up * size;
			yield return last + Vector2.down * size;
			yield return last + Vector2.left * size;
			yield return last + Vector2.right * size;
		}
	}
}
