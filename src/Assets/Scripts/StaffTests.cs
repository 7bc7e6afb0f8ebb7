/*
 * Test setup that, on Start, applies a both-handed tool mask to the staff mesh and starts FinalIK
 * interactions of both hands with the steering wheel.
 */
using RootMotion.FinalIK;
using UnityEngine;
using UnityEngine.UI;

public class StaffTests : MonoBehaviour
{
    public Staff Staff;
    public InteractionObject SteeringWheel;
    public InteractionSystem InteractionSystem;

    public void Start()
    {

        Staff.StaffMesh.SetToolMask(Assets.Scripts.Tool.HandlingType.BothHanded, 1);
        InteractionSystem.StartInteraction(FullBodyBipedEffector.LeftHand, SteeringWheel, false);
        InteractionSystem.StartInteraction(FullBodyBipedEffector.RightHand, SteeringWheel, false);

    }
}
