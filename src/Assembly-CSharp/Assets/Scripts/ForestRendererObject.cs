/*
 * Container pairing matrices and ids with prototype data; Add appends only a matrix and leaves Ids
 * untouched.
 */
using UnityEngine;
using System.Collections.Generic;
using Assets.Scripts.Foliage;

public class ForestRendererObject
{
    public List<Matrix4x4> Matrices;
    public List<int> Ids;
    public ForestRendererPrototypeData Dictionary;

    public ForestRendererObject()
    {
        Matrices = new List<Matrix4x4>();
        Ids = new List<int>();
    }

    public void Add(Matrix4x4 matrix)
    {
        Matrices.Add(matrix);
    }
}
