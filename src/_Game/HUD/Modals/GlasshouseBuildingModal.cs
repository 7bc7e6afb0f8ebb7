/*
 * Building modal that adds nothing to BuildingModal.
 */
using Assets.Scripts.Buildings;
using UnityEngine;

public class GlasshouseBuildingModal : BuildingModal {
}
