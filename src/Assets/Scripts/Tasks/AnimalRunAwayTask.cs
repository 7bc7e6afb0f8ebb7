/*
 * Mini task in which one animal of an animals building escapes to a random spot on an owned user
 * field. Candidates built with tmpTask true stay inert. Only a task built with tmpTask false runs
 * Init, which sets a 180 tick timer, moves the animal to a temporary spawn cloned from its current
 * one, outlines it and registers through MiniTask.Init. Remove returns the animal to the
 * building's best spawn on success, takes it out of the building on failure, and destroys the
 * temporary spawn either way.
 */
using Assets.Scripts.AI;
using I2.Loc;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.Tasks
{
    public class AnimalRunAwayTask : MiniTask
    {
        public Animal Animal;
        public AnimalsSpawn TmpSpawn;

        public AnimalRunAwayTask(AnimalsBuilding AnimalsBuilding, bool tmpTask = true)
        {
            this.AnimalsBuilding = AnimalsBuilding;
            // Takes the first assigned animal, or null if there is none; TaskManager only offers
            // buildings holding more than one animal.
            Animal = AnimalsBuilding.AssignedAnimals.FirstOrDefault();

            if (!tmpTask)
                Init();
        }

        public AnimalsBuilding AnimalsBuilding { get; private set; }

        public override Sprite Sprite
        {
            get
            {
                return Animal.Sprite;
            }
        }

        public override float GetProgress
        {
            get
            {
                return -1;
            }
        }

        void Init()
        {
            SetTaskTime(180);
            ShortText = LocalizationManager.GetTermTranslation("MINITASK.AnimalRunAwayTask");
            AnimalRandomPosition();

            Animal.AddOutline();

            base.Init();
        }

        public override void Remove(bool IsFailed)
        {
            if (Animal != null && AnimalsBuilding != null)
            {
                if (!IsFailed)
                {
                    SetIsDone(true);

                    // The animal is tied to the building's spawn before being spawned, so it no
                    // longer refers to TmpSpawn, which is destroyed below.
                    AnimalsSpawn spawn = AnimalsBuilding.GetBestAnimalSpawn();
                    Animal.AnimalsSpawn = spawn;
                    Animal.RunAway = false;
                    spawn.Spawn(Animal, true, false);
                }
                else
                {
                    // On failure the animal is taken out of the building instead of being
                    // returned.
                    AnimalsBuilding.RemoveAnimal(Animal);
                }

                if (Animal != null)
                    Animal.RemoveOutline();
            }

            if(TmpSpawn != null)
            {
                GameObject.Destroy(TmpSpawn.gameObject);
            }

            base.Remove(IsFailed);
        }

        public void AnimalRandomPosition()
        {
            List<UserFieldItem> UserFields = TerrainGrid.Instance.UserField.UserFields.Where(item => item.Owned == true).ToList();
            // Random.Range with int arguments excludes the upper bound, so rnd is a valid index.
            // With no owned fields, the loop has nothing to visit and the animal is not moved.
            int rnd = UnityEngine.Random.Range(0, UserFields.Count);
            int i = 0;

            Vector3 position = Vector3.zero;

            foreach (UserFieldItem item in UserFields)
            {
                if (rnd == i)
                {
                    Bounds bounds = item.Collider.bounds;
                    var minX = bounds.min.x;
                    var minZ = bounds.min.z;

                    var maxX = bounds.max.x;
                    var maxZ = bounds.max.z;

                    // The temporary spawn is a clone of the animal's current spawn. It is
                    // reparented under the user objects root, its box collider is reset to a
                    // centred 4 by 1 by 4 footprint, and its copied animal list is emptied.
                    GameObject newSpawn = GameObject.Instantiate(Animal.AnimalsSpawn.gameObject);
                    newSpawn.transform.SetParent(GameManager.UserObjectsRoot.transform);
                    BoxCollider boxCollider = newSpawn.GetComponent<BoxCollider>();
                    boxCollider.center = new Vector3(0, 0, 0);
                    boxCollider.size = new Vector3(4, 1, 4);

                    TmpSpawn = newSpawn.GetComponent<AnimalsSpawn>();
                    TmpSpawn.SetBoxCollider();

                    if (TmpSpawn.Animals != null && TmpSpawn.Animals.Count > 0)
                        TmpSpawn.Animals.Clear();

                    // Tries random x and z inside the field's collider bounds until the spawn
                    // reports IsValid. The check runs before the counter rises, so at most 102
                    // positions are tried, and the last one is kept if none is valid.
                    int maxAttempts = 0;
                    while (true)
                    {
                        float x = UnityEngine.Random.Range(minX, maxX);
                        float z = UnityEngine.Random.Range(minZ, maxZ);

                        position = new Vector3(x, position.y, z);

                        Vector3? terrainPosition = TerrainGrid.Instance.GetY(position);
                        if (terrainPosition.HasValue)
                            newSpawn.transform.position = terrainPosition.Value;

                        float minx = boxCollider.bounds.min.x;
                        float maxx = boxCollider.bounds.max.x;

                        float minz = boxCollider.bounds.min.z;
                        float maxz = boxCollider.bounds.max.z;

                        // Samples heights on a one-unit grid over the spawn footprint and sets the
                        // spawn to their average height; a 4 by 4 footprint gives 16 points.
                        List <Vector3> positions = new List<Vector3>();

                        for(float c = minx; c < maxx; c++)
                            for (float v = minz; v < maxz; v++)
                                positions.Add(new Vector3(c, 0, v));

                        float height = TerrainGenerator.AvarageHeight(positions);

                        position = new Vector3(x, height, z);
                        newSpawn.transform.position = position;

                        if (TmpSpawn.IsValid || maxAttempts > 100)
                            break;
                        maxAttempts++;
                    }

                    // Children copied from the source spawn are destroyed, leaving only the root
                    // object of the clone.
                    foreach (Transform child in newSpawn.transform)
                    {
                        GameObject.Destroy(child.gameObject);
                    }

                    Animal.AnimalsSpawn = TmpSpawn;
                    Animal.RunAway = true;
                    Animal.transform.position = position;
                    Animal.transform.SetParent(newSpawn.transform);

                    Renderer renderer = Animal.GetComponentInChildren<SkinnedMeshRenderer>();
                    if (renderer == null)
                        renderer = Animal.GetComponentInChildren<MeshRenderer>();

                    if (renderer != null)
                    {
                        // A trigger collider on the visible mesh reports overlaps without blocking
                        // physics; a skinned mesh is preferred over a static one.
                        BoxCollider animalCollider = renderer.gameObject.AddComponent<BoxCollider>();
                        animalCollider.isTrigger = true;
                    }
                }
                i++;
            }
        }
    }
}
