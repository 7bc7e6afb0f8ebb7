/*
 * Machine subtype that builds its seedling boxes from its own children in Awake, after the base
 * Awake; SeedlingsBox divides stored seedlings by this list's count.
 */
using System.Collections.Generic;
using UnityEngine;
using Assets.Scripts;

namespace Assets.Scripts.Machines
{
    public class SowingMachine : Machine
    {
        public int SowingRowsCount = 0;
     
        public StaffMeshState AnimationStateSowing;
        public StaffMeshState AnimationStateIdling;

        public List<SeedlingsBox> SeedlingsBoxes { get; set; }

        private void Awake()
        {
            base.Awake();

            SeedlingsBoxes = SeedlingsBox.CreateAll(this);
        }
    }
}
