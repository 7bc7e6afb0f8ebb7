/*
 * Empty MonoBehaviour with only an explicit parameterless constructor and no fields.
 */
using UnityEngine;

public class ForestRendererKind : MonoBehaviour
{

    public ForestRendererKind()
    {
    }

}
