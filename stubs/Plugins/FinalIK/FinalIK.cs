// Stand-in for Final IK (RootMotion), namespace RootMotion.FinalIK: the components the game touches keep
// their state; no IK is solved.
using System.Collections.Generic;
using UnityEngine;

namespace RootMotion.FinalIK
{
    public enum FullBodyBipedEffector
    {
        LeftHand,
        RightHand
    }

    public class GrounderFBBIK : MonoBehaviour
    {
    }

    public class InteractionObject : MonoBehaviour
    {
    }

    // Remembers which object each effector is interacting with.
    public class InteractionSystem : MonoBehaviour
    {
        readonly Dictionary<FullBodyBipedEffector, InteractionObject> interactions = new Dictionary<FullBodyBipedEffector, InteractionObject>();

        public bool StartInteraction(FullBodyBipedEffector effector, InteractionObject interactionObject, bool interrupt)
        {
            if (interactionObject == null || (!interrupt && interactions.ContainsKey(effector)))
            {
                return false;
            }
            interactions[effector] = interactionObject;
            return true;
        }
    }
}
