/*
 * Wraps a foliage object that can spawn a prefab as its child, classify itself by name, and drive
 * shader properties for fruiting and dead states on its mesh materials. Start runs once: it builds
 * the child, disables the component, fires onInstantiate, sets IsTree, gathers the child renderers
 * and hands itself to SeasonsManager. OnDestroy unregisters it from the same manager. SetFruiting
 * and SetDead each build their own material cache on the first call and reuse it afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.Foliage
{
    public class EnviroTree : MonoBehaviour
    {
        public GameObject Tree;
        public bool DontRotateOnDestroy;
        public bool IgnorePhysics;
        public float SownDate;
        public bool IsPlant;
        public bool IsTree { get; private set; }
        public Renderer[] Renderers;
        public bool IsHidden;
        private GameObject go;
        public Action onInstantiate;

        private List<Material> _materials;
        private List<Material> _deadMaterials;
        bool destroyed;

        /// <summary>
        /// True only for plants sown less than 30 days ago, with the game time difference turned
        /// into days by TimeManager.GameTimeDaysMultiplier.
        /// </summary>
        private bool JustSown
        {
            get
            {
                return (IsPlant && ((TimeManager.Instance.GameTime - SownDate) * TimeManager.GameTimeDaysMultiplier < 30f));
            }
        }

        private void Start()
        {
            if (this.Tree != null)
            {
                go = (GameObject)UnityEngine.Object.Instantiate(Tree, this.transform);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
            }

            base.enabled = false;

            // The callback runs before IsTree and Renderers are filled in, so it sees their
            // earlier values.
            if (onInstantiate != null)
                onInstantiate.Invoke();

            IsTree = CheckIfIsTree(this);

            // Collected after the prefab is instantiated, so the clone's renderers are included.
            Renderers = gameObject.GetComponentsInChildren<Renderer>();

            if (SeasonsManager.Instance != null)
                SeasonsManager.Instance.RefreshQuality(this);
        }

        public void SetFruiting(float value)
        {
            // Matching is done on sharedMaterials so that only matching slots become per-renderer
            // instances through materials. The list is built once, so renderers added later are
            // not picked up, and an empty list still counts as built.
            if (_materials == null)
            {
                _materials = new List<Material>();
                foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>())
                {
                    for (int i = 0; i < mr.sharedMaterials.Length; i++)
                    {
                        // A slot qualifies if it exposes _Fruiting, or if it exposes _Fruiting2
                        // with the FRUITS keyword on.
                        if (mr.sharedMaterials[i].HasProperty("_Fruiting") || (mr.sharedMaterials[i].HasProperty("_Fruiting2") && mr.sharedMaterials[i].IsKeywordEnabled("FRUITS")))
                        {
                            _materials.Add(mr.materials[i]);
                        }
                    }
                }
            }
            if (_materials != null)
            {
                foreach (Material m in _materials)
                {
                    m.SetFloat("_Fruiting", value);
                    m.SetFloat("_Fruiting2", value);
                }
            }
        }

        public void SetDead(bool value)
        {
            if (_deadMaterials == null)
            {
                _deadMaterials = new List<Material>();
                foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>())
                {
                    for (int i = 0; i < mr.sharedMaterials.Length; i++)
                    {
                        if (mr.sharedMaterials[i].HasProperty("_Dead"))
                        {
                            _deadMaterials.Add(mr.materials[i]);
                        }
                    }
                }
            }
            if (_deadMaterials != null)
            {
                foreach (Material m in _deadMaterials)
                {
                    // The shader flag is a float: 1 for dead, 0 for alive.
                    m.SetFloat("_Dead", value ? 1 : 0);
                }
            }
        }

        public bool CheckIfIsTree(EnviroTree tree)
        {
            // A name containing rock or bush in any letter case is not a tree, and every other
            // name is; for example, Oak_Bush02 returns false.
            if (tree.gameObject.name.ToLower().Contains("rock") || tree.gameObject.name.ToLower().Contains("bush"))
                return false;

            return true;
        }

        public void OnDestroy()
        {
            // The flag makes SeasonsManager.RemoveTree run at most once, even if OnDestroy is
            // called again directly.
            if (destroyed)
                return;

            destroyed = true;

            if (SeasonsManager.Instance != null)
                SeasonsManager.Instance.RemoveTree(this);
        }
    }
}
