/*
 * Spawns a tool from a prefab, attaches it to a staff member's body, and later removes it once
 * that staff member no longer holds it. Create picks the socket from the tool's Handling, sets
 * hand layer weights on the staff's StaffMesh while it walks, and resets the local transform to
 * the socket's origin. Each live tool then checks itself once every TimeManager.WaitTimeDay
 * seconds and destroys its own GameObject when ParentStaff is missing or its CurrentTool is
 * another object.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts;
using UnityEngine;
namespace Assets.Scripts
{
    public class Tool : MonoBehaviour
    {
        public Staff ParentStaff { get; set; }
        private Renderer _meshRenderer;
        /// <summary>
        /// Returns null when either argument is null. The clone's Awake runs inside Instantiate,
        /// before ParentStaff is assigned here.
        /// </summary>
        public static Tool Create(Staff staff, Tool toolPrefab)
        {
            Tool result;
            if (toolPrefab == null || staff == null)
            {
                result = null;
            }
            else
            {
                Tool instance = Object.Instantiate<Tool>(toolPrefab);
                // Copies the prefab name, since Unity gives clones a "(Clone)" suffix.
                instance.name = toolPrefab.name;
                instance.ParentStaff = staff;
                GameObject mySocket = staff.gameObject;
                // Hand layer weights are set right away only while the staff is Walking; otherwise
                // StaffMesh.SetState applies the current tool's mask when Walking is entered.
                if (instance.Handling == Tool.HandlingType.RightHanded)
                {
                    mySocket = staff.StaffMesh.RightHandToolSocket;
                    if (staff.StaffMesh.CurrentState == StaffMeshState.Walking)
                    {
                        staff.StaffMesh.SetToolMask(Tool.HandlingType.RightHanded, instance.AnimationMaskFactor);
                    }
                }
                else if (instance.Handling == Tool.HandlingType.LeftHanded)
                {
                    mySocket = staff.StaffMesh.LeftHandToolSocket;
                    if (staff.StaffMesh.CurrentState == StaffMeshState.Walking)
                    {
                        staff.StaffMesh.SetToolMask(Tool.HandlingType.LeftHanded, instance.AnimationMaskFactor);
                    }
                }
                else if (instance.Handling == Tool.HandlingType.BothHanded)
                {
                    mySocket = staff.StaffMesh.BothHandsToolSocket;
                }
                else if (instance.Handling == Tool.HandlingType.None)
                {
                    // A tool with no handling switches the staff to the Sprayer mesh and hangs on
                    // the spine socket.
                    staff.SetMesh(Staff.Mesh.Sprayer, -1);
                    mySocket = staff.StaffMesh.SpineToolSocket;
                }
                // Falls back to the staff root when the chosen socket is unassigned.
                if (mySocket == null)
                {
                    mySocket = staff.gameObject;
                }
                instance.transform.SetParent(mySocket.transform, false);
                instance.transform.localScale = Vector3.one;
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;

                result = instance;
            }
            return result;
        }

        /// <summary>
        /// Layer weight passed to StaffMesh.SetToolMask for one-handed tools, so 0.6 blends the
        /// hand layer partly over the base pose.
        /// </summary>
        public float AnimationMaskFactor = 0.6f;
        public Sprite Sprite;

        public Tool.HandlingType Handling;

        public string Tag;

        public float KistenWidth;

        protected void Awake()
        {
            _meshRenderer = GetComponent<Renderer>();
            if (_meshRenderer == null)
                _meshRenderer = GetComponentInChildren<Renderer>();
        }

        protected void Start()
        {
            StartCoroutine(ClearCoroutine());
        }

        private IEnumerator ClearCoroutine()
        {
            var wait = new WaitForSeconds(TimeManager.WaitTimeDay);

            while (true)
            {
                yield return wait;
                // Unity's overloaded null check ends the loop once this component has been
                // destroyed.
                if (this == null)
                    yield break;
                if (ParentStaff == null || ParentStaff.CurrentTool == null || ParentStaff.CurrentTool != this)
                    Destroy(this.gameObject);
            }
        }

        public enum HandlingType
        {
            RightHanded,
            LeftHanded,
            BothHanded,
            None
        }
    }
}
