// Written for the port: the animator states of external (wild) animals. ORDER MATTERS:
// ExternalAnimal starts in state 0 if it may walk (wait: it picks walks) else in 1 (standing).
public enum ExternalAnimalAnimatorStates
{
    wait,
    Idle_Condition,
    startwalk,
    stopwalk
}
