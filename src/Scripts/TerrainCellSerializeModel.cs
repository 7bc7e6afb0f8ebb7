/*
 * Serializable data for one terrain cell: its splat maps, heights and tree instances.
 */
using System;
using UnityEngine;

[Serializable]
public class TerrainCellSerializeModel
{
    public float[,,] SplatMaps;
    public float[,] Heights;
    public TreeInstance[] Trees;

}
