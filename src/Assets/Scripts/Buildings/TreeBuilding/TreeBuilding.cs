/*
 * Turns a placed tree into an entry in the seasonal tree system. A placement preview (IsSelector)
 * only picks a random model from SeasonsManager's tree list and shows it as a child. A real
 * placement hands its position, a random scale and the chosen model index to SeasonsManager, makes
 * the overlapping trees fall, and destroys its own GameObject. The chosen index is read and
 * written through GetInfoInner and SetInfoInner.
 */
using System;
using Assets.Scripts.Foliage;
using UnityEngine;

public class TreeBuilding : DecorationBuilding
{
    public void Start()
    {
        if (IsSelector)
        {
            Change();
        }
        else
        {
            var random = new System.Random();
            // Height scale lies in [0.7, 1.2), and width scale runs from 0.7 up to 0.7 + 0.4 ×
            // height; a height of 1.0 gives a width in [0.7, 1.1).
            var scaleY = (float) random.NextDouble() * 0.5f + 0.7f;
            var scaleXZ = (float) random.NextDouble() * scaleY * 0.4f + 0.7f;
            
            EnviroTreeInfo treeInfo = new EnviroTreeInfo()
            {
                heightScale = scaleY,
                widthScale = scaleXZ,
                rotation = 1f,
                ignorePhysics = false,
                position = transform.position,
                prototypeIndex = _currentIndex
            };
            SeasonsManager.Instance.AddNewTreeBuilding(treeInfo);
            DestroyTrees();
            // The building object is removed once the tree is registered, so only the
            // SeasonsManager entry remains.
            Destroy(gameObject);
        }
    }

    public void DestroyTrees()
    {
        var collider = GetComponentInChildren<Collider>();
        var hit = Physics.OverlapBox(collider.bounds.center, collider.bounds.extents, Quaternion.identity, LayerMask.GetMask("Tree"));

        foreach (var h in hit)
        {
            var tree = h.transform.GetComponentInParent<EnviroTree>();
            if (tree == null)
            {
                continue;
            }

            // Trees that already have a TreeCutter are skipped, so each tree gets only one.
            if (tree.gameObject.GetComponent<TreeCutter>() != null)
            {
                continue;
            }

            var dir = tree.transform.position - transform.position;
            dir.y = 0;
            dir.Normalize();
            
            // Tilts the up axis toward the horizontal direction away from this tree, so the tree
            // falls outward.
            Quaternion fall = Quaternion.FromToRotation(Vector3.up, dir);

            TreeCutter treeCutter = tree.gameObject.AddComponent<TreeCutter>();
            treeCutter.To = fall;
        }
    }

    int _currentIndex = -1;

    public override bool Change()
    {
        var index = -1;
        // Re-rolls until the index differs from the current one, so each Change swaps the model;
        // from the initial -1, any index is accepted.
        do
        {
            index = UnityEngine.Random.Range(0, SeasonsManager.Instance.TreesResources.Length);
        }
        while(index == _currentIndex);
        _currentIndex = index;
        var prefab = SeasonsManager.Instance.TreesResources[_currentIndex];

        transform.RemoveAllChilds();
        var child = Instantiate(prefab.Tree, this.transform, false);
        child.transform.localPosition = Vector3.zero;
        // Layer 0 is Unity's Default layer.
        child.layer = 0; //Default

        return true;
    }

    protected override void SetInfoInner(object obj)
    {
        if (obj is int)
        {
            _currentIndex = (int)obj;
        }

        base.SetInfoInner(obj);
    }

    protected override object GetInfoInner()
    {
        return _currentIndex;
    }
}
