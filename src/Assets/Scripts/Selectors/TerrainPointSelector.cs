/*
 * On a left click, casts a ray from the main camera at the Terrain layer and, if it hits the
 * grid's terrain object, invokes OnSelect with the hit point; Update returns early while OnSelect
 * is null.
 */
using UnityEngine;

namespace Assets.Scripts.Selectors
{
    public class TerrainPointSelector : MonoBehaviour
    {
        public SelectEvent OnSelect;

        void Start()
        {
            
        }

        void Update()
        {
            if (OnSelect == null)
            {
                return;
            }

            if (Input.GetMouseButtonDown(0))
            {
                RaycastHit hit;
                Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                if (Physics.Raycast(ray, out hit, Mathf.Infinity, LayerMask.GetMask("Terrain"))
                    && hit.transform == TerrainGrid.Instance.Terrain.transform)
                {
                    OnSelect.Invoke(hit.point);
                }
            }
        }

        /// <summary>
        /// Serializable so the event can be set up in the Unity inspector.
        /// </summary>
        [System.Serializable]
        public class SelectEvent : UnityEngine.Events.UnityEvent<Vector3> { }
    }
}
