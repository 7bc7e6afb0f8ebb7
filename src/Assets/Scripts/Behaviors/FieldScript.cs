/*
 * Drives a field's sowing, growth and harvest from inspector flags each frame, in the editor as
 * well. SetField supplies the Field and, if a SeedResource is set, Sow seeds the plant groups over
 * several frames. Once a Field is set, Update applies growth requests to the plant groups. While
 * the field is fruiting, it also cuts plants inside the collider of any driving machine that
 * stands over the field in XZ. With no Field, Update only copies Growth into the "_Grow" shader
 * value of child renderers, so the editor preview follows the slider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using UnityEngine;

[ExecuteInEditMode]
public class FieldScript : MonoBehaviour
{
    public bool Plowed = false;
    public float Growth = 0;
    public float GrowthPerFrame = 0;
    public SeedResource SeedResource = null;
    
    public bool ActionSetFruiting = false;
    public bool ActionSetGrowth = false;
    
    private Field _field;
    private List<StaffDrivingScript> _machinesScripts;
    private List<PlantsPosition> _plantsPositions;

    public BoxCollider Collider;
    
    void Start()
    {
        // The machine list is captured once, so driving scripts created after Start never harvest;
        // only scripts with a Machine prefab are kept.
        var things = FindObjectsOfType(typeof(StaffDrivingScript)) as StaffDrivingScript[];
        if (things != null)
            _machinesScripts = things.Where(ms => ms.Machine != null).ToList();
    }
    
    [ExecuteInEditMode]
    void Update()
    {
        if (_field != null)
        {
            // Global
            if (_field.Resource != null && ActionSetFruiting)
            {
                // One-shot request: cleared right after it is applied.
                _field.SetFruitingDevelopment();               
                ActionSetFruiting = false;
            }
            
            if (_field.Resource != null && ActionSetGrowth)
            {
                // Growth accumulates and is clamped to 0..1, e.g. 0.95 + 0.1 gives 1; with a
                // nonzero rate the flag stays set and growth advances every frame.
                Growth += GrowthPerFrame;
                Growth = Mathf.Clamp01(Growth);   
                
                var pcs = _field.GetPlantGroups();
                foreach (var pc in pcs)
                {
                    pc.Grow(Growth, true);
                }

                _field.Growth = Growth;
                
                // A rate of 0 means a single jump to the given Growth, after which the request
                // ends.
                if (GrowthPerFrame == 0)
                {
                    ActionSetGrowth = false;
                }
            }
            
            // Harvesting
            if (_field.State == FieldState.Fruiting)
            {
                // Plant positions are built on the first fruiting frame and cached for the rest of
                // the harvest.
                if (_plantsPositions == null)
                {
                    _plantsPositions = CreatePlantsPositions(_field.GetPlantGroups());
                }
                
                foreach (var ms in _machinesScripts)
                {
                    if (ms.MachineInstance != null)
                    {
                        // Cheap XZ test on the machine first, before scanning every plant against
                        // its collider.
                        if (XZContains(ms.MachineInstance.transform.position))
                        {
                            // The Cut flag ensures each plant is cut at most once.
                            var pp = _plantsPositions.Where(p => ! p.Cut && ms.MachineInstance.Collider.bounds.Contains(p.Position)).ToList();
                            
                            foreach (var p in pp)
                            {
                                p.Plant.Cut(1.0f);
                                p.Cut = true;
                            }
                        }
                    }
                }
            }
        }
        else
        {
            // Editor update
            var meshRenderers = GetComponentsInChildren<MeshRenderer>();
            foreach (var meshRenderer in meshRenderers)
            {
                var block = new MaterialPropertyBlock();
                meshRenderer.GetPropertyBlock(block);
                block.SetFloat("_Grow", Growth);
                meshRenderer.SetPropertyBlock(block);
            }
        }
    }

    /// <summary>
    /// Flattens all plant groups into one list, taking each plant's absolute position once so
    /// harvesting needn't recompute it.
    /// </summary>
    private List<PlantsPosition> CreatePlantsPositions(PlantCombinedMeshInfo[] plantGroups)
    {
        var plantsPositions = new List<PlantsPosition>();

        foreach (var pg in plantGroups)
        {
            foreach (var p in pg.Plants)
            {
                plantsPositions.Add(new PlantsPosition {PlantGroup = pg, Plant = p, Position = p.AbsolutePosition});
            }
        }

        return plantsPositions;
    }

    private bool XZContains(Vector3 position)
    {
        // Moving y to the bounds' centre makes only the horizontal extents matter; e.g. a machine
        // 5 units above a field centred at y 0 still counts if its x and z lie inside.
        position.y = _field.GetBounds().center.y;
        return _field.GetBounds().Contains(position);
    }
    
    
    public void SetField(Field field)
    {
        _field = field;
        if (SeedResource != null)
            StartCoroutine(Sow());
    }

    /// <summary>
    /// Steps are spread over frames in a fixed order: set the resource, prepare, sow one plant
    /// group per frame, then finish.
    /// </summary>
    private IEnumerator Sow()
    {
        yield return new WaitForEndOfFrame();
        _field.Resource = SeedResource;
        
        _field.PrepareFieldForSowing();
        
        yield return new WaitForEndOfFrame();
        
        PlantCombinedMeshInfo[] groups = _field.GetPlantGroups();
        foreach ( PlantCombinedMeshInfo instance in groups )
        {
            foreach ( PlantMeshInfo plant in instance.Plants )
            {
                plant.Sow(true);
            }
        
            yield return new WaitForEndOfFrame();
        }

        yield return new WaitForEndOfFrame();
        _field.FinishSowing();
    }

    private class PlantsPosition
    {
        public PlantCombinedMeshInfo PlantGroup;
        public PlantMeshInfo Plant;
        public Vector3 Position;
        public bool Cut = false;
    }
}
