/*
 * Flattens the terrain under a bridge's ground colliders shortly after it spawns, removes the
 * bridge together with its roads and pathfinding footprint, and shows a temporary outline while it
 * is selected. Start schedules the terrain pass one real-time second later. Destroy hands child
 * roads to RoadsManager, refreshes the A* grid over the collider areas of the last two children,
 * then destroys the object. SetSelector and Update share the isSelect countdown, so the outline
 * lasts only while SetSelector keeps being called.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using cakeslice;
using UnityEngine;

public class Bridge : MonoBehaviour
{
    /// <summary>
    /// Frame countdown shared by SetSelector and Update: SetSelector sets it to 3 and Update lowers
    /// it by one each frame, clamped to 0..3. Outlines are removed when Update sees 1, so a single
    /// call keeps them for two Updates and drops them on the third.
    /// </summary>
    private int isSelect;
    public bool IsDestroyable = true;

    public void Start()
    {
        StartCoroutine(ResetPostion());
    }

    private IEnumerator ResetPostion()  {
        // A real-time wait, so the delay also passes while Time.timeScale is zero.
        yield return new WaitForSecondsRealtime(1f);
        ResetPositionAndPrepareTerrain();
    }

    public void ResetPositionAndPrepareTerrain() {
            var boxColliders = GetComponentsInChildren<BoxCollider>().ToList();
            foreach (var collider in boxColliders) {
                // Only colliders named groundcollider on the PathBlocker layer shape the terrain,
                // and one whose bottom lies above the terrain height at its centre is left alone.
                if (collider.gameObject.name != "groundcollider")
                    continue;
                if (collider.gameObject.layer != LayerMask.NameToLayer("PathBlocker"))
                    continue;
                var terrainHight = TerrainGenerator.GetHeightValue((int)collider.bounds.center.x, (int)collider.bounds.center.z);
                if (terrainHight < collider.bounds.min.y)
                    continue;

                // Sample grid over the collider footprint, stepping 0.2 along x and 1 along z,
                // with y left at 0.
                var sample = new List<Vector3>();
                var xbound = (float)collider.bounds.min.x;
                while (xbound <= collider.bounds.max.x) {
                    var zbound = (float)collider.bounds.min.z;
                    while (zbound <= collider.bounds.max.z) {
                        sample.Add(new Vector3(xbound, 0, zbound));
                        zbound += 1f;
                    }
                    xbound += 0.2f;
                }
                var avg = TerrainGenerator.AvarageHeight(sample);
                var min = TerrainGenerator.MinHeight(sample);
                var max = TerrainGenerator.MaxHeight(sample);
                // Blend strength is the larger deviation from the average, times 1.9. Example: avg
                // 10, min 9, max 12 gives max(1, 2) = 2, so multip = 3.8.
                var multip = System.Math.Max(avg - min, max - avg);
                multip *= 2 * .95f;
                
                TerrainGenerator.ClearDetails(collider.bounds.min, collider.bounds.max, false);
                // The reshaped area reaches one unit past the collider on every side.
                TerrainGenerator.ChangeTerrain(collider.bounds.min - Vector3.one, collider.bounds.max + Vector3.one, vector3 => {
                    // x and z are read as fractions across the area, so min(v, 1 - v) is the
                    // distance to the nearer edge. At an edge coef is 0 and the height stays; with
                    // multip 3.8 and edge distance 0.1, coef = sqrt(0.2) * 3.8 ≈ 1.7, clamped to
                    // 1, so the height becomes avg.
                    var x = Mathf.Min(vector3.x, 1 - vector3.x);
                    var z = Mathf.Min(vector3.z, 1 - vector3.z);
                    var coef = Mathf.Sqrt(Mathf.Min(x, z) * 2) * multip;
                    coef = Mathf.Clamp01(coef);
                    return Mathf.Lerp(vector3.y, avg, coef);
                });
                // The bridge is placed at the average height; with several matching colliders the
                // last one processed decides it.
                transform.position = new Vector3(transform.position.x, avg, transform.position.z);
            }
            // Details cleared inside the loop are redrawn once after all colliders are done.
            TerrainGenerator.RedrawDetails();
    }

    public void Destroy()
    {
        var roads = gameObject.GetComponentsInChildren<Assets.Scripts.Road>();
        foreach(var road in roads) {
            UnitySingleton<RoadsManager>.Instance.DestroyRoad(road);
        }
        // A default Bounds is centred at the origin, so the first matching collider seeds it and
        // later ones are merged in. The last and second-to-last children are measured separately,
        // so the object needs at least two children.
        var bounds = new Bounds();
        foreach (var col in transform.GetChild(transform.childCount - 1).gameObject.GetComponentsInChildren<Collider>()) {
            if (col.gameObject.layer == LayerMask.NameToLayer("Bridges")) {
                if (bounds.center == Vector3.zero) {
                    bounds = new Bounds(col.bounds.center, col.bounds.size);
                }
                else {
                    bounds.Encapsulate(col.bounds);
                }
            }
        }
        // Pathfinding is refreshed over the area the bridge colliders covered before the object is
        // destroyed.
        TerrainGrid.Instance.UpdateAstar(bounds);

        var bounds1 = new Bounds();
        foreach (var col in transform.GetChild(transform.childCount - 2).gameObject.GetComponentsInChildren<Collider>()) {
            if (col.gameObject.layer == LayerMask.NameToLayer("Bridges")) {
                if (bounds1.center == Vector3.zero) {
                    bounds1 = new Bounds(col.bounds.center, col.bounds.size);
                }
                else {
                    bounds1.Encapsulate(col.bounds);
                }
            }
        }
        TerrainGrid.Instance.UpdateAstar(bounds1);

        Destroy(gameObject);
    }

    public void SetSelector()
    {
        if (isSelect == 0)
        {
            // Outlines are added only when no countdown is running, so repeated calls while
            // selected don't stack components.
            var meshes = GetComponentsInChildren<MeshRenderer>();
            foreach (var mesh in meshes)
            {
                var outline = mesh.gameObject.AddComponent<Outline>();
                outline.color = 0;
            }
        }
        isSelect = 3;
    }

    public void Update()
    {
        if (isSelect == 1)
        {
            foreach (var ol in GetComponentsInChildren<Outline>())
            {
                Destroy(ol);
            }
        }
        isSelect = Mathf.Clamp(isSelect - 1, 0, 3);
    }


}
