/*
 * Machine subtype adding only a flag that marks an orchard sprayer.
 */
using UnityEngine;

namespace Assets.Scripts.Machines
{
    public class SprayingMachine : Machine
    {
        public bool IsOrchardSprayer = false;
    }
}
