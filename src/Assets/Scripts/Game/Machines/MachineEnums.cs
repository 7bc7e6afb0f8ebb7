// Written for the port: machine enums. MachineAnimatorState's int value is the Animator state
// number that Machine casts back; its name is the animator state "Base Layer.<name>".
public enum MachineAnimatorState
{
    Idle,
    StartWork,
    Working,
    StopWork
}

// The engine kind; its name prefixes the engine sounds ("<name>_Engine_Ignition_01"). The code
// names no kind, machines set it in their data.
public enum EngineType
{
}
