// Written for the port (the original enum was missing): which grain mesh a Plant's field groups draw with.
public enum GrainRenderer
{
    Simple,
    Complex
}
