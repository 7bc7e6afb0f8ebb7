/*
 * Turns a GameObject that has a BoxCollider into a pen area that places animals, removes them and
 * checks whether its footprint is free. Create must run first. It attaches the component, records
 * the area, shrinks the collider by the first possible animal's radius and collects the child
 * transforms as fixed spawn points. Spawn then either fills the first empty spawn point or, when
 * there are none, tries random spots inside the collider. Take empties the first occupied spawn
 * point or destroys one child animal. Spawn shrinks the shared BoxCollider for a while and
 * restores it before it returns, so other readers see the size Create left.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Assets.Scripts.AI;

public class AnimalsSpawn : MonoBehaviour
{
    public AnimalsBuilding AnimalsBuilding { get; private set; }

    public float Size { get; private set; }

    public BoxCollider BoxCollider { get; private set; }

    public List<Animal> Animals { get; private set; }

    private List<Transform> _spawners = new List<Transform>();

    public Entrance Entrance
    {
        get
        {
			// Computed on every read from the building's closest entrance to this spawn's current
			// position.
			return AnimalsBuilding.GetClosestEntranceForStuff(transform.position, true, false);
        }
    }

    /// <summary>
    /// Returns null when the object is missing or has no BoxCollider. The component is added to the
    /// given object, so a second call adds a second component.
    /// </summary>
    public static AnimalsSpawn Create(GameObject spawnGameObject, AnimalsBuilding animalsBuilding)
    {
        if (spawnGameObject == null)
            return null;

        BoxCollider boxCollider = spawnGameObject.GetComponent<BoxCollider>();

        if (boxCollider == null)
            return null;

        AnimalsSpawn spawn = spawnGameObject.AddComponent<AnimalsSpawn>();

        // Size is the footprint area taken before the shrink below; for example, a 4 by 6 collider
        // gives 24.
        spawn.Size = boxCollider.size.x * boxCollider.size.z;

        spawn.Animals = new List<Animal>();

        spawn.AnimalsBuilding = animalsBuilding;

        spawn.BoxCollider = boxCollider;

        Vector3 size = Vector3.one;
        if (animalsBuilding != null && animalsBuilding.CurrentAnimalPrefab != null)
            size *= animalsBuilding.CurrentAnimalPrefab.Radius;

        float testRadius = animalsBuilding == null ? 0 : animalsBuilding.PossibleAnimals[0].Radius;

        // Shrinks x and z by the first possible animal's radius, so 4 by 6 with radius 1 becomes 3
        // by 5, and y is kept. With no building the radius is 0.
        boxCollider.size = new Vector3(boxCollider.size.x - testRadius, boxCollider.size.y, boxCollider.size.z - testRadius);

        // Only direct children become spawn points, in hierarchy order.
        for (int i = 0; i < spawnGameObject.transform.childCount; i++)
        {
            spawn._spawners.Add(spawnGameObject.transform.GetChild(i));
        }

        return spawn;
    }

    public Animal Spawn(Animal animalPrefab, bool allowAnimalWalking = true, bool newInstance = true)
    {
        // With newInstance false the passed animal itself is placed instead of a copy.
        Animal animal = newInstance ? Instantiate(animalPrefab) : animalPrefab;
        Vector3 oldSize = BoxCollider.size;

        // Each axis loses half the animal's radius but never drops below 1.5; for example, x 3
        // with radius 2 gives max(2, 1.5) = 2. The old size is restored before returning.
        BoxCollider.size = new Vector3(Mathf.Max(BoxCollider.size.x - (animal.Radius * 0.5f), 1.5f), BoxCollider.size.y, Mathf.Max(BoxCollider.size.z - (animal.Radius * 0.5f), 1.5f));

        if (_spawners.Count > 0)
        {
			bool itemSet = false;
            for (int i = 0; i < _spawners.Count; i++)
            {
                Transform spawner = _spawners[i];

                // A spawn point counts as free only while it has no children, so each one holds a
                // single animal.
                if (spawner.childCount == 0)
                {
                    animal.transform.SetParent(spawner.transform, true);

                    if (spawner.name.ToLower() == "totalrandom")
                        animal.transform.localRotation = Quaternion.AngleAxis(UnityEngine.Random.Range(0, 360), Vector3.up);
                    else
                        animal.transform.localRotation = Quaternion.AngleAxis(UnityEngine.Random.Range(-20, 20), Vector3.up);

					itemSet = true;
					
                    animal.transform.localPosition = Vector3.zero;
                    break;
                }
            }

			// When every spawn point is taken, the animal goes under the collider's object hidden,
			// but it is still registered in Animals.
			if (!itemSet)
			{
				animal.transform.SetParent(BoxCollider.transform, true);
				animal.SetVisible(false);
			}
        }
        else
        {
            animal.transform.SetParent(BoxCollider.transform, true);

            float radius = animal.Radius;

            // Half the usable span; for example, size 3 and radius 1 gives 1, so x ranges from -1
            // to 1 around the collider centre.
            float minX = (BoxCollider.size.x - radius) / 2;
            float minZ = (BoxCollider.size.z - radius) / 2;

            // Up to 10 tries; if every try collides, the last position is kept.
            for (int i = 0; i < 10; i++)
            {
                animal.transform.localPosition = new Vector3(UnityEngine.Random.Range(-minX, minX) + BoxCollider.center.x, BoxCollider.center.y, UnityEngine.Random.Range(-minZ, minZ) + BoxCollider.center.z);
                animal.transform.localRotation = Quaternion.AngleAxis(UnityEngine.Random.Range(0, 360), Vector3.up);

                bool collided = false;
                // Only colliders on the Default layer that belong to another Animal count as a
                // collision.
                foreach (Collider a in Physics.OverlapSphere(animal.transform.position, radius, LayerMask.GetMask("Default")))
                {
                    Animal animalCollider = a.GetComponentInParent<Animal>();
                    if (animalCollider != null && animalCollider != animal)
                    {
                        collided = true;
                        break;
                    }
                }

                if (!collided)
                    break;
            }
        }

        animal.AnimalsSpawn = this;

        animal.AllowWalking = allowAnimalWalking;

        Animals.Add(animal);

        BoxCollider.size = oldSize;

        return animal;
    }

    public void Take()
    {
        if (_spawners.Count > 0)
        {
            for (int i = 0; i < _spawners.Count; i++)
            {
                Transform spawner = _spawners[i];

                if (spawner.childCount > 0)
                {
                    // This removes every child of the first occupied spawn point and leaves
                    // Animals as it is.
                    MonoBehaviourHelpers.RemoveAllChilds(spawner.transform, true);
                    return;
                }
            }
        }
        else
        {
            // Without spawn points, the first Animal found among this object and its children is
            // unregistered and destroyed.
            Animal animal = GetComponentInChildren<Animal>();

            if (animal)
            {
                Animals.Remove(animal);
                Destroy(animal.gameObject);
            }
        }
    }

    /// <summary>
    /// Uses world bounds, and the y of the result is the bounds centre. radius keeps the point that
    /// far from the x and z edges; for example, bounds 10 wide with radius 1 give x from -4 to 4
    /// around the centre.
    /// </summary>
    public Vector3 RandomPositionInside(float radius = 0)
    {
        if (BoxCollider == null) return Vector3.zero;

        Vector3 point = new Vector3(
 UnityEngine.Random.Range(-BoxCollider.bounds.size.x / 2 + radius, BoxCollider.bounds.size.x / 2 - radius), 0,
UnityEngine.Random.Range(-BoxCollider.bounds.size.z / 2 + radius, BoxCollider.bounds.size.z / 2 - radius));

        return point + BoxCollider.bounds.center;
    }

    public void SetBoxCollider()
    {
        BoxCollider = gameObject.GetComponent<BoxCollider>();
    }

    /// <summary>
    /// False if the bounds overlap any collider on the listed layers other than this spawn's own,
    /// or if any one-unit grid sample inside the bounds is water.
    /// </summary>
    public bool IsValid
    {
        get
        {
            int layerMask =
             LayerMask.GetMask("Building", "Bridges", "Field", "BuildingDecoration", "Water");

            Collider[] hitColliders = Physics.OverlapBox(BoxCollider.bounds.center, BoxCollider.bounds.extents, Quaternion.identity, layerMask);
            
            foreach (Collider collider in hitColliders)
            {
                // Skip this spawn's own collider
                if (collider == BoxCollider)
                    continue;

                return false;
            }

            BoxCollider collider2 = BoxCollider;

            List<Vector3> points = new List<Vector3>();

            // Samples start at min and step by 1 while below max; for example, min 0.5 and max 3
            // give 0.5, 1.5 and 2.5.
            for (float x = collider2.bounds.min.x; x < collider2.bounds.max.x; x++)
            {
                for (float z = collider2.bounds.min.z; z < collider2.bounds.max.z; z++)
                {
                    points.Add(new Vector3(x, 0, z));
                }
            }

            foreach (Vector3 point in points)
            {
                if (TerrainGenerator.IsWater(point))
                    return false;
            }

            return true;
        }
    }
}
