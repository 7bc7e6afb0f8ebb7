/*
 * Serializable record of one placed tree: prototype, position, rotation, scales, physics flag and
 * type.
 */
using System;
using UnityEngine;

[Serializable]
public class EnviroTreeInfo
{
	public float heightScale;
	public bool ignorePhysics = true;
	public Vector3 position;
	public int prototypeIndex;
	public float rotation;
	public float widthScale;
	public int Type;
}
