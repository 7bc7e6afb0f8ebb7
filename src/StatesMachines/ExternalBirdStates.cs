// Written for the port: the animator states and "Condition" values of the external birds.
// The state names are the animator states ("Base Layer.Idle.Walking" from Idle_Walking).
// ORDER MATTERS: ExternalBird treats every state below Flying_Condition as being on the ground.
public enum ExternalBirdAnimatorStates
{
    Idle_Condition,
    Idle_Walking,
    Idle_Jumping,
    Flying_Condition,
    Flying_StartFlying,
    Flying_Flying,
    Flying_FlyingWingsMove,
    Flying_FlyingWingsMove2,
    Flying_StopFlying,
    Flying_FlyingAway
}

// Values of the Animator's "Condition" in the idle state: ExternalBird draws 0..4 at random
// (0 takes off, so never right after landing; 1 and 2 walk and jump) and gives birds on a task
// field at least Idle_Wings.
public enum ExternalBirdIdleConditions
{
    Idle_Stomach = 0,
    Idle_Wings = 3,
    Idle_Turn = 4
}

// Values of the Animator's "Condition" in the flying state.
public enum ExternalBirdFlyingConditions
{
    Flying_Fly,
    Flying_Down,
    Flying_Land
}
