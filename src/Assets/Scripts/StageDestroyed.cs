/*
 * Switches a building stage between its own mesh and a related object named after it with a
 * "_destroyed" suffix, and runs construction on that object. SetStage and PrepareConstruction find
 * and cache that object on first use. PrepareConstruction fills the parent Building's construction
 * sockets one by one and then sets its StartRenovation. SetStage with enableNormal shows the
 * normal mesh and, a second later, removes the destroyed object and this component.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class StageDestroyed : MonoBehaviour
{
    public MeshRenderer NormalMeshRenderer;

    public MeshRenderer DestroyedMeshRenderer;

    public Material NormalMaterial;

    public Material DestroyedMaterial;

    public int RenovationStage;

    /// <summary>
    /// Cached object holding the destroyed look and its construction sockets; it stays null until a
    /// lookup succeeds.
    /// </summary>
    private GameObject DestroyedStage;

    public bool BreakStage;

    public void SetStage(bool destroyed, bool enableNormal = false)
    {
        if (DestroyedStage == null)
        {
            if (transform.parent == null || transform.parent.gameObject == null || gameObject == null)
            {
                return;
            }

            // Searches from the parent for objects matching this object's name plus "_destroyed"
            // and caches the first match. With no parent or no match, the call returns without
            // changing anything.
            List<GameObject> childrenWithName = transform.parent.gameObject.FindChildrenWithNameContains(true, true, gameObject.name + "_destroyed");
            if (childrenWithName.Count == 0)
            {
                return;
            }

            DestroyedStage = childrenWithName[0];

            if (DestroyedStage == null)
            {
                return;
            }

            DestroyedMeshRenderer = DestroyedStage.GetComponent<MeshRenderer>();
        }

        if (DestroyedStage == null)
        {
            return;
        }

        DestroyedStage.gameObject.SetActive(destroyed);

        if (NormalMeshRenderer == null)
        {
            NormalMeshRenderer = GetComponent<MeshRenderer>();
        }

        // The normal mesh shows only when the stage is not destroyed and enableNormal is set, so
        // SetStage(false) alone hides both meshes.
        NormalMeshRenderer.enabled = !destroyed && enableNormal;

        DestroyedMeshRenderer.enabled = destroyed;

        //если не разрушенный и ренновация true (при строительстве)
        if (!destroyed && enableNormal)
        {
            StartCoroutine(ConstructionRemove());
        }
    }

    public void PrepareConstruction(bool destroyed)
    {
        if (destroyed)
        {
            return;
        }

        if (DestroyedStage == null)
        {
            if (transform.parent == null)
            {
                return;
            }
            // Unlike SetStage, Transform.Find matches only a direct child of the parent with
            // exactly this name.
            Transform tr = transform.parent.gameObject.transform.Find(gameObject.name + "_destroyed");
            if (tr == null)
            {
                return;
            }
            DestroyedStage = tr.gameObject;
        }

        StartCoroutine(Construction());
    }

    private IEnumerator Construction()
    {
        ConstructionSocket[] ConstructionSockets = DestroyedStage.GetComponentsInChildren<ConstructionSocket>();

        Building parentBuilding = GetComponentsInParent<Building>().FirstOrDefault();

        // Sockets are filled in reverse hierarchy order, one every 0.5 s, so four sockets take
        // about 2 s before StartRenovation is set.
        foreach (var cSocket in ConstructionSockets.Reverse<ConstructionSocket>().ToList())
        {
            yield return new WaitForSeconds(0.5f);

            parentBuilding.FillConstructionSocket(cSocket);
        }
        yield return new WaitForEndOfFrame();
        parentBuilding.StartRenovation = true;
    }

    private IEnumerator ConstructionRemove()
    {
        yield return new WaitForSeconds(1.0f);
        Destroy(DestroyedStage);
        Destroy(this);
    }

    public void DestroyDestroyedStage()
    {
        if (DestroyedStage == null)
        {
            DestroyedStage = transform.parent.gameObject.transform.Find(gameObject.name + "_destroyed").gameObject;
            DestroyedMeshRenderer = DestroyedStage.GetComponent<MeshRenderer>();
        }

        Destroy(DestroyedStage);
        Destroy(this);
    }
}
