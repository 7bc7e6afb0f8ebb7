/*
 * Base component for placement selectors, holding success and failure callbacks, the world bounds
 * of the current selection and protected lists of trees and colliding colliders. IsColliding
 * reports whether the collider list holds any entry, and Finalize marks every tree or plant inside
 * the selected bounds for cutting.
 */
using Assets.Scripts.Foliage;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Assets.Selectors
{
    public class Selector : MonoBehaviour
    {
        protected List<GameObject> _trees = new List<GameObject>();
        protected List<Collider> _collidingColliders = new List<Collider>();

        Action _onSelect;
        protected Action _onFailed;
        protected Bounds _selectedBounds;
        public void Init(Action onSelect, Action onFailed)
        {
            _onSelect = onSelect;
            _onFailed = onFailed;
        }

        public virtual bool IsColliding
        {
            get
            {
                return _collidingColliders.Count > 0;
            }
        }

        /// <summary>
        /// A null collider counts as water, so a missing collider is reported as colliding.
        /// </summary>
        public bool IsCollidingWithWater(Collider collider)
        {
            return collider == null || TerrainGenerator.IsWater(collider);
        }

        public void Finalize()
        {
            // The box grows 200 units up and down so trees are found at any height within the
            // selection.
            Collider[] treeColliders = Physics.OverlapBox(_selectedBounds.center,
                _selectedBounds.extents + new Vector3(0, 200, 0), Quaternion.identity, LayerMask.GetMask("Tree", "Plants"));
            foreach (var hit in treeColliders)
            {
                EnviroTree tree = hit.transform.GetComponentInParent<EnviroTree>();
                if (tree == null || tree.gameObject.GetComponent<TreeCutter>() != null)
                {
                    continue;
                }

                // The direction is flattened to XZ; the rotation given to TreeCutter turns the up
                // axis to point horizontally away from the selector.
                Vector3 dir = tree.transform.position - transform.position;
                dir.y = 0;
                dir.Normalize();

                Quaternion toRotation = Quaternion.FromToRotation(Vector3.up, dir);
                TreeCutter cutter = tree.gameObject.AddComponent<TreeCutter>();
                cutter.To = toRotation;
            }
        }
    }
}
