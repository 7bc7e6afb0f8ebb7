/*
 * Looks up layer indices by name on every access and tests a GameObject's layer against them; only
 * IsRoad is an extension method.
 */
using UnityEngine;

public static class LayerMaskExt
{
	/// <summary>
	/// NameToLayer returns -1 for an unknown name, so the matching test is then false for every
	/// object.
	/// </summary>
	public static int Terrain => LayerMask.NameToLayer("Terrain");

	public static int TerrainSurounding => LayerMask.NameToLayer("TerrainSurounding");

	public static int Road => LayerMask.NameToLayer("Roads");

	public static int RoadConnector => LayerMask.NameToLayer("RoadConnector");

	public static int Tree => LayerMask.NameToLayer("Tree");

	public static int Building => LayerMask.NameToLayer("Building");

	public static int Machine => LayerMask.NameToLayer("Machine");

	public static bool IsTerrain(GameObject obj)
	{
		return obj.layer == Terrain;
	}

	public static bool IsRoad(this GameObject obj)
	{
		return obj.layer == Road;
	}

	public static bool IsBridge(GameObject obj)
	{
		// A bridge must be on the road layer and tagged Bridge.
		if (obj.layer == Road)
		{
			return obj.tag == "Bridge";
		}
		return false;
	}

	public static bool IsRoadConnector(GameObject obj)
	{
		return obj.layer == RoadConnector;
	}

	public static bool IsTree(GameObject obj)
	{
		return obj.layer == Tree;
	}
}
