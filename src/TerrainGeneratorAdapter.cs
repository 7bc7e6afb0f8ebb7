/*
 * Declares a component with no members, so attaching it adds no behaviour.
 */
using UnityEngine;

namespace Assets.Scripts
{
    public class TerrainGeneratorAdapter: MonoBehaviour
    {
       
    }
}
