/*
 * A tool that shows a harvest box scaled to how much of the carrying staff's largest stored
 * resource it holds. Awake hides the first child whose name contains "harvestbox" and starts a
 * loop that reads the staff's StoredResources every 2 seconds. Foliage shows the box with its
 * harvest material and fills it by Amount / Capacity. Seeds or an empty largest entry hide it, and
 * an empty store flattens and hides it.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts;
using UnityEngine;
using static Extensions;

namespace Assets.Scripts
{
    public class TransportTool : Tool
    {
        public float Capacity = 0f;
        private GameObject _harvestBoxGameObject;
        private MeshRenderer _harvestBoxMeshRenderer;
        private Resource _mostStoredResource = null;
        private SeedlingsBox SeedlingsBox;

        void Awake()
        {
            // Unity calls only this Awake, so Tool's renderer lookup has to be invoked explicitly.
            base.Awake();

            var gos = gameObject.FindChildrenWithNameContains(false, true, "harvestbox");
            if (gos != null && gos.Count > 0)
            {
                _harvestBoxGameObject = gos[0];
                _harvestBoxMeshRenderer = _harvestBoxGameObject.GetComponentInChildren<MeshRenderer>();
                _harvestBoxGameObject.SetActive(false);
            }

            var boxes = global::SeedlingsBox.CreateAll(this);
            if (boxes != null && boxes.Count > 0)
                SeedlingsBox = boxes[0];

            // Started during Instantiate, before Tool.Create sets ParentStaff, hence the null
            // check on each pass.
            StartCoroutine(Coroutine());
        }

        private IEnumerator Coroutine()
        {
            while (true)
            {
                yield return new WaitForSeconds(2f);

                if (ParentStaff != null)
                    if (ParentStaff.StoredResources.HasAny)
                    {
                        var toDestroy = ParentStaff.StoredResources.MaxStoredResource();
                        if (toDestroy == null || toDestroy.Amount == 0)
                        {
                            SetMaterial(null);
                            _mostStoredResource = null;
                            continue;
                        }

                        _mostStoredResource = toDestroy.Resource;

                        var seed = toDestroy.Resource as SeedResource;
                        if (seed != null)
                        {
                            SetMaterial(null);
                            _mostStoredResource = toDestroy.Resource;
                            continue;
                        }

                        // A resource that is neither seed nor foliage is recorded but leaves the
                        // box as it was.
                        var foliage = toDestroy.Resource as FoliageResource;
                        if (foliage != null)
                        {
                            _mostStoredResource = foliage;
                            SetMaterial(foliage.HarvestMaterial);

                            if (_harvestBoxGameObject != null)
                            {
                                // Fill height is a fraction of Capacity: 30 of 60 gives a
                                // half-height box, and amounts above Capacity stay at full height.
                                float ratio = Mathf.Clamp01(toDestroy.Amount / Capacity);
                                _harvestBoxGameObject.transform.localScale = new Vector3(1, ratio, 1);
                            }
                        }
                    }
                    else if (_mostStoredResource != null)
                    {
                        if (_harvestBoxGameObject != null)
                        {
                            _harvestBoxGameObject.transform.localScale = new Vector3(1, 0, 1);
                        }

                        _mostStoredResource = null;
                        SetMaterial(null);
                    }
            }
        }

        /// <summary>
        /// Null hides the box; any other material shows it and is assigned to its renderer. Does
        /// nothing when no harvest box child was found.
        /// </summary>
        public void SetMaterial(Material material)
        {
            if (_harvestBoxGameObject == null)
                return;

            _harvestBoxGameObject.SetActive(material != null);
            if (material == null)
                return;

            _harvestBoxMeshRenderer.material = material;
        }
    }
}
