/*
 * Modal type that adds no members to Modal.
 */
using Assets.Scripts;
using Assets.Scripts.Buildings;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class GlasshouseBuildingActionModal : Modal {
}
