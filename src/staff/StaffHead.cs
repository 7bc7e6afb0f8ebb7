/*
 * Asset menu data for a staff head: material, icon and skin tint.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Staff head")]
public class StaffHead : ScriptableObject
{
    public Material Materia;
    public Sprite Icon;
    public Color SkinMultiplierColor;
}
