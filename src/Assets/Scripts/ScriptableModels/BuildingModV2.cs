/*
 * Building configuration that adds a small icon to the inherited values.
 */
using UnityEngine;

public class BuildingModv2 : BuildingMod
{
	public Sprite IconSmall;
}
