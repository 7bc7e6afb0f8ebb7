/*
 * Marks a UI object as the pointer target for one tutorial step.
 */
using UnityEngine;

public class PointerTutorial : MonoBehaviour
{
    public TutorialPartId tutorialPartId;
    public int tutorialStepId;
}
