/*
 * Works out how much honey an apiary's hive adds for each of its honey resources, based on how
 * close suitable crop fields are, and switches the hive's particle and looping sound effects on
 * and off. GetHoney walks the apiary's HoneyResources and the LogisticManager field list, credits
 * the apiary store, and reports the amount to the logistics and contracts managers. ShowParticles
 * and HideParticles share the Hidden flag and the running sound coroutine, so they must be used as
 * a pair.
 */
using System.Collections;
using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.Contracts;
using UnityEngine;

public class HiveBuidling : Building
{
    public Assets.Scripts.Buildings.ApiaryBuilding Apiary;

    public float MaxDistanceToPlants = 75f;
    public float HoneyPerHarvest = 1f; 
    public bool Hidden = true;
    public string[] SoundFXs;
    public List<Field> Fields;
    public ParticleSystem Emitter;
    public GameObject HiveFeedingLocation;
    private Coroutine soundsCoroutine;

    /// <summary>
    /// Builds a new list on every read. A field is added once for each honey resource whose plant
    /// it grows, so the same field can appear more than once.
    /// </summary>
    public List<Field> FieldsForPlant
    {
        get
        {
            var result = new List<Field>();
            foreach (var @field in LogisticManager.Instance.Fields)
            {
                foreach (var honeyResource in Apiary.HoneyResources)
                {
                    // Keeps fields whose state is at or after Full and before Premature in the
                    // PlantProcess order, and that lie within MaxDistanceToPlants on the XZ plane.
                    if (@field.Resource != null && @field.Resource.Plant == honeyResource.NeededPlant &&
                        @field.State < PlantProcess.Premature &&
                        @field.State >= PlantProcess.Full &&
                        @field.transform.position.XZDistance(transform.position) < MaxDistanceToPlants)
                    {
                        result.Add(@field);
                    }
                }
            }
            return result;
        }
    }

    public override void Destroy()
    {
        if (Apiary != null) Apiary.Hives.Remove(this);
        // Passes a third of the price, rounded down, to the wallet. For example, a price of 100
        // gives 33.
        GameManager.Wallet.Sell(Name ,Mathf.FloorToInt(GetPrice/3f), 1f);
        base.Destroy();
    }

    void Start()
    {
        // A selector instance returns before base.Start, so it gets no Fields list and no audio
        // setup.
        if (IsSelector) return;
        BuildImmediate = true;
        base.Start();
        Fields = new List<Field>();
        AudioSource.maxDistance = 3f;
        AudioSource.minDistance = 1f;
    }

    public void ShowParticles()
    {
        // The emitter and sound loop start only on a change from hidden to shown. Hidden is
        // cleared even when there is no emitter.
        if (Hidden && Emitter != null && !Emitter.isPlaying)
        {
            Emitter.Play(); 
            soundsCoroutine = StartCoroutine(SoundsCoroutine());
        }
        Hidden = false;
    }

    public void HideParticles()
    {
        if (!Hidden && Emitter != null && Emitter.isPlaying)
        {
            Emitter.Stop();
            if (soundsCoroutine != null)
            {
                StopCoroutine(soundsCoroutine);
                soundsCoroutine = null;
            }
        }
        Hidden = true;
    }

    private IEnumerator SoundsCoroutine()
    {
        while (true)
        {
            AudioSource.Stop();
            // Picks a random clip name, then waits until it finishes playing. The loop runs until
            // HideParticles stops the coroutine.
            var index = Mathf.FloorToInt(Random.value * SoundFXs.Length);
            UnitySingleton<AudioManager>.Instance.GetClipStreaminAssets(SoundFXs[index], AudioSource);
            yield return new WaitWhile(() => AudioSource.isPlaying);
        }
    }

    public void GetHoney(Staff staff, bool add = true)
    {
        foreach (var honeyResource in Apiary.HoneyResources)
        {
            // Fields is rebuilt for each resource, so after the loop it holds the list collected
            // for the last resource processed.
            Fields.Clear();
            var distanceTo = float.MaxValue;
            if (!honeyResource.NeedPlant && honeyResource.NeededPlant == null)
            {
                distanceTo = 0;
            }
            else if (honeyResource.NeedPlant && honeyResource.NeededPlant == null)
            {
                // A resource that needs a plant but names none is skipped and produces nothing.
                continue;
            }
            else
            {
                foreach (var field in LogisticManager.Instance.Fields)
                {
                    Fields.Add(field);
                    if (field.Resource != null && field.Resource.Plant == honeyResource.NeededPlant &&
                        field.State < PlantProcess.Premature &&
                        field.State >= PlantProcess.Full)
                    {
                        // Finds the smallest corner distance over matching fields. If no field
                        // matches, distanceTo stays at float.MaxValue, so abundance clamps to 0
                        // and the honey added is 0.
                        distanceTo = Mathf.Min(distanceTo, field.GetDistanceToCorner(transform.position));
                    }
                }
            }
            // With add false, only the Fields list is refreshed.
            if (!add) continue;
		    // Abundance falls off linearly with distance. For example, 25 units with the default
		    // 75 gives 1 - 25/75 ≈ 0.67, and a distance of 75 or more gives 0.
		    var abundance = Mathf.Clamp01(1f - distanceTo / MaxDistanceToPlants);
		    var staffFactor = 1f;
		    // With a Bees ability level of 0.5, the factor is 1.0. Without staff it is 1.
		    if (staff != null) staffFactor = 0.5f + staff.GetAbilityLevel("Bees");
		    var honey = abundance * HoneyPerHarvest * staffFactor * TrainingFactor.HoneyCollectionFactor;
		    Apiary.StoredResources.Add(honeyResource, honey);
			LogisticManager.Instance.Produced(honeyResource, honey);
			ContractsManager.Instance.OnHarvestAnimalResource(honeyResource, honey);
			SteamHelper.AchievementSet("achievement25");
        }
    }
}
