/*
 * Keeps deactivated machines and construction materials for reuse instead of destroying them. Each
 * Get method takes a matching free instance out of its list, or instantiates a prefab when none is
 * free, then activates it. Each Return method resets and deactivates an instance and adds it back.
 * Two public queues hold UI list items for other code to pool.
 */
using Assets.Scripts.Machines;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using UnityStandardAssets.Water;

public class PoolManager : MonoBehaviour
{
	public static PoolManager Instance;

    private List<Machine> _machinesFree = new List<Machine>();
    private List<ConstructionMaterial> _materialsFree = new List<ConstructionMaterial>();
    public Queue<ResourceListItem> ResourceListItemPool = new Queue<ResourceListItem>();
    public Queue<AnimalRectangleItem> AnimalRectangleItemsPool = new Queue<AnimalRectangleItem>();

    void Awake()
    {
        Instance = this;
    }

    public Machine GetMachine(string name)
    {

        Machine machine = null;
        // Tags are compared in lower case, so lookups ignore case.
        name = name.ToLower();
        for (int i = 0; i < _machinesFree.Count; i++)
        {
            Machine item = _machinesFree[i];
            if (item.MachineTag.ToLower() == name)
            {
                machine = _machinesFree[i];
                _machinesFree.RemoveAt(i);
                break;
            }
        }
        if (machine == null)
        {
            // New machines are parented under UserObjectsRoot, not under the pool.
            machine = Instantiate(GameManager.Machines.FirstOrDefault((Machine item) => item.MachineTag.ToLower() == name));
            machine.transform.SetParent(GameManager.UserObjectsRoot.transform);
        }
        machine.gameObject.SetActive(true);
        Vehicle vehicle = machine.GetComponent<Vehicle>();
        if (vehicle != null)
        {
            // Vehicle colors and ray handling are reset on every checkout, whether the machine is
            // reused or new.
            vehicle.SetColors();
            vehicle.IgnoreRays = false;
        }
        return machine;
    }

    public void ReturnMachine(Machine m)
    {
        if (m == null)
        {
            return;
        }
        if (m.TooltipAbove != null)
        {
            // Tooltips are cleared so none stay on a hidden pooled machine. Stored resources and
            // the external flag are reset so the next user starts empty.
            m.TooltipAbove.RemoveAll();
        }
        m.gameObject.SetActive(false);
        this._machinesFree.Add(m);
        m.ExternalMachine = false;
        m.StoredResources.Clear(0f);
    }

    public ConstructionMaterial GetConstructionMaterial(ConstructionMaterialType type)
    {
        ConstructionMaterial material = null;
        for (int i = 0; i < _materialsFree.Count; i++)
        {
            ConstructionMaterial item = _materialsFree[i];
            if (item.Material == type)
            {
                material = _materialsFree[i];
                _materialsFree.RemoveAt(i);
                break;
            }
        }

        if (material == null)
        {
            material = Instantiate(GameManager.GetConstructionMaterial(type));
            material.transform.SetParent(transform, false);
        }

        // Outline components are destroyed on every checkout, so a reused material that was
        // highlighted shows no outline.
        var outlins = material.gameObject.GetComponentsInChildren<cakeslice.Outline>();
        foreach (var outline in outlins)
        {
            Destroy(outline);
        }

        material.gameObject.SetActive(true);
        return material;
    }

    public void ReturnConstructionMaterial(ConstructionMaterial m)
    {
        // Rotation and scale are reset and the object is reparented to the pool; its position is
        // left as it was.
        m.gameObject.transform.localRotation = Quaternion.identity;
        m.gameObject.transform.localScale = Vector3.one;
        m.transform.SetParent(transform, false);
        m.gameObject.SetActive(false);
        _materialsFree.Add(m);
    }
}
