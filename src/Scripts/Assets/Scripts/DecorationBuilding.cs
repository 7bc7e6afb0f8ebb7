/*
 * Decorates the map with a building whose swappable mesh gets a randomly chosen material variant.
 * While the season is winter it uses a winter material instead, and the chosen variant survives
 * save and load. Start applies the variant, with a loaded index overriding the random one, and
 * subscribes to season changes. Unless the object is a selector preview, Start then clears trees
 * and terrain details under the collider, enforces a minimum bounds size, registers with the
 * logistics and contracts managers, and snaps to the terrain. LoadModel has to run before Start
 * for the saved index to be used.
 */
using UnityEngine;
public class DecorationBuilding : Building
{
    public MeshRenderer SwapableMesh;
    public Material[] MaterialVariant;
    public Material WinterVariant;
    public Transform[] SocketPoints;
    private Material _selectedMaterialVariant;
    private int materialAssigned =0;
    private DecorationBuildingSerializableModel _decoationBuildingSaveModel;
    public void Awake()
    {
        MainCollider = gameObject.GetComponent<BoxCollider>();
        BuildImmediate = true;
        MakeStages();
    }

    public void Start()
    {
        if (SwapableMesh != null && MaterialVariant != null && MaterialVariant.Length > 0)
        {
            // The integer Random.Range excludes its maximum, so three variants give an index of 0,
            // 1 or 2.
            materialAssigned = Random.Range(0, MaterialVariant.Length);
            _selectedMaterialVariant = MaterialVariant[materialAssigned];
            ChangeMaterial(TimeManager.Instance.CurrentSeason);
        }

        if (_decoationBuildingSaveModel != null && SwapableMesh != null && MaterialVariant != null && MaterialVariant.Length > 0)
        {
            // The saved index has to be valid for the current MaterialVariant array.
            materialAssigned = _decoationBuildingSaveModel.materialAssigned;
            _selectedMaterialVariant = MaterialVariant[materialAssigned];
            ChangeMaterial(TimeManager.Instance.CurrentSeason);
        }

        // The handler is only added when a winter material exists to switch to. Destroy and
        // OnDestroy both remove it.
        if (!IsSelector && SwapableMesh != null && WinterVariant != null)
        {
            TimeManager.Instance.OnChangedSeason += ChangeMaterial;
        }

        // Selector previews stop here, so they never touch terrain or register with managers.
        if (IsSelector)
        {
            return;
        }

        DestroyTrees();
        var coll = MainCollider;
        TerrainGenerator.ClearDetails(coll.bounds.min, coll.bounds.max);

        MainBounds = MainCollider.bounds;

        if (TerrainGrid.Instance != null)
        {
            var distance = MainBounds.size - new Vector3(4.0f + MainBounds.size.x % 4.0f, 0f, 4.0f + MainBounds.size.z % 4.0f);
            distance = new Vector3(Mathf.Max(0.1f, distance.x), 100.0f, Mathf.Max(0.1f, distance.z));
        }

        // Each bounds dimension is raised to at least 5 units, so a 3 x 8 x 2 box becomes 5 x 8 x
        // 5.
        MainBounds.size = new Vector3(Mathf.Clamp(MainBounds.size.x, 5.0f, float.MaxValue), Mathf.Clamp(MainBounds.size.y, 5.0f, float.MaxValue), Mathf.Clamp(MainBounds.size.z, 5.0f, float.MaxValue));

        if (LogisticManager.Instance != null)
        {
            LogisticManager.Instance.Register(this);
        }

        if (Assets.Scripts.Contracts.ContractsManager.Instance != null)
        {
            Assets.Scripts.Contracts.ContractsManager.Instance.OnBuild(this); //Contracts
        }


        // The building is placed on the sampled terrain height at its x and z.
        transform.position = new Vector3(transform.position.x, TerrainGenerator.SampleHeight(transform.position), transform.position.z);
    }

    private void ChangeMaterial(Season s)
    {
        // Any season other than winter, or a missing winter material, restores the randomly chosen
        // or saved variant.
        if (s == Season.Winter && WinterVariant != null)
        {
            SwapableMesh.sharedMaterial = WinterVariant;
        }
        else
        {
            SwapableMesh.sharedMaterial = _selectedMaterialVariant;
        }
    }

    public virtual bool Change()
    {
        return false;
    }

    protected override bool IsMultiInner()
    {
        return true;
    }

    public override void Destroy()
    {
        TimeManager.Instance.OnChangedSeason -= ChangeMaterial;
        base.Destroy();
    }

    private void OnDestroy()
    {
        if (TimeManager.Instance != null)
        {
            // The null check covers the case where the time manager no longer exists. Removing a
            // handler that is not attached has no effect.
            TimeManager.Instance.OnChangedSeason -= ChangeMaterial;
        }
    }

    public override void CheckPath()
    {
        //no check for gates
    }

    public override SerializableModel GetModel()
    {
        // The chosen variant index is stored alongside the base building data.
        return new DecorationBuildingSerializableModel(base.GetModel() as BuildingSerializableModel)
        {
            materialAssigned = materialAssigned
        };
    }

    public override void LoadModel(SerializableModel model)
    {
        var castModel = model as DecorationBuildingSerializableModel;
        // The model is stored even when the cast fails; in that case the base load is skipped.
        _decoationBuildingSaveModel = castModel;

        if (castModel == null)
        {
            return;
        }

        base.LoadModel(castModel);
    }
}
