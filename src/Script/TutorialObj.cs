/*
 * One serialized tutorial step: step id, optional media prefab and auto-click flags. The part id
 * is stamped at runtime by TutorialCampaign.
 */
using UnityEngine;

[System.Serializable]
public class TutorialObj
{
    public int             tutorialStepId;
    public GameObject      mediaObject;
    public bool            clickOnButton;
    public bool            clickOnToggle;
    public bool            blockInteractible;

    public TutorialPartId  tutorialPartId { get; private set; }

    public void SetTutorialPartId(TutorialPartId tutorialPartId)
    {
        this.tutorialPartId = tutorialPartId;
    }
}
