// Stand-in for AQUAS Water's reflection script (global namespace); only switched on and off.
using UnityEngine;

public class AQUAS_Reflection : MonoBehaviour
{
}
