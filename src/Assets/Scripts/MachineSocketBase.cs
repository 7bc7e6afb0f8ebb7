using Assets.Scripts.Machines;
using UnityEngine;

/// <summary>
/// Attach point on a machine prefab; at runtime Socket copies its Type and builds the joint from
/// it.
/// </summary>
public class MachineSocketBase : MonoBehaviour
{
    public enum SocketType
    {
        None,
        ThreePointHatchet,
        TowHatch,
        TowHatchHigh,
        Header // for header - the header will be in front of vehicle
    }

    public SocketType Type;

    /// <summary>
    /// Header and three-point hatchet sockets are rigid (fixed joint); tow hatches get a swinging
    /// joint in Socket.
    /// </summary>
    public bool IsStiff
    {
        get { return Type == SocketType.Header || Type == SocketType.ThreePointHatchet; }
    }

    public bool InFrontMachine
    {
        get { return Type == SocketType.Header; }
    }
}
