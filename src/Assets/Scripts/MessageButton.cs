// Written for the port: the buttons of a message; flags, combined with | and tested with &.
[System.Flags]
public enum MessageButton
{
    OK = 1,
    Take = 2,
    Reject = 4,
    Build = 8
}
