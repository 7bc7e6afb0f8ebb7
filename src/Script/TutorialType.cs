/*
 * One tutorial part's ordered steps, plus its main-pointer flag used in the intro.
 */
using UnityEngine;

[System.Serializable]
public class TutorialType 
{
    public TutorialPartId tutorialPartId;
    public TutorialObj[]  tutorialObjects;
    public bool           mainPointer;
}
