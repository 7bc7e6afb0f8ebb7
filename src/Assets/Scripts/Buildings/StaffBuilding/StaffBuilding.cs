/*
 * Houses staff members: spawns them from a prefab, keeps the list it owns, sends them back home,
 * and saves or restores them. LoadModel only stores the save model. Start, which runs later,
 * rebuilds each saved staff member through SpawnStaff and re-attaches it to its saved building
 * only if its position lies inside that building's collider box. It then restores the tool and the
 * stored and reserved resources. The stored load model also stops the hire and build contracts
 * from firing while a save is loaded. For seasonal housing, Update dismisses idle staff whose end
 * time has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts;
using UnityEngine;
using Assets.Scripts.Contracts;

[AddComponentMenu("Farm Manager/Staff Building")]
public class StaffBuilding : Building
{
	#region Fields

    public bool IsForSeasons;
    /// <summary>
    /// Where new and returning staff appear; this is the building itself unless a child has "spawn"
    /// in its name.
    /// </summary>
    private GameObject _spawn;
	
	#endregion

    /// <summary>
    /// Staff whose home is this building, as distinct from AssignedStaff, which IsFree checks.
    /// </summary>
    public List<Staff> Staff { get; private set; } 

    public bool IsFree
    {
        get { return AssignedStaff.Count < MaxAssignedStaffCount; }
    }

    public void Awake()
    {
        base.Awake();
        Staff = new List<Staff>();
        _spawn = gameObject;
        // When several children match, the first one is used.
        var spawnAnchors = gameObject.FindChildrenWithNameContains(false, true, "spawn");
        if (spawnAnchors.Count > 0)
        {
            _spawn = spawnAnchors[0];
        }
    }

    void Start()
    {
        base.Start();

        // Placement previews never restore staff.
        if (IsSelector)
        {
            return;
        }

        if (_loadModel != null)
        {
            foreach (var s in _loadModel.Staff)
            {
                var building = LogisticManager.Instance.Buildings.FirstOrDefault(b => b.Id == s.CurrentBuildingId);

                if (building != null)
                {
                    // Box built from the collider's world center and its local size; a saved
                    // position outside it means the staff member had left that building, so it
                    // spawns with no current building.
                    var bounds = new Bounds(building.MainCollider.bounds.center, building.MainCollider.size);

                    if (bounds.Contains(s.Position) == false)
                    {
                        building = null;
                    }
                }

                // Passing the saved position makes spawnAtHome false, so a null building stays
                // null instead of defaulting to this house.
                var staff = SpawnStaff(GameManager.Staff, s.AsHeader, s.Position, building, false, s.IsVisible);
                if (s.CurrentToolTag != null)
                {
                    staff.SetTool(GameManager.GetToolByTag(s.CurrentToolTag), true);
                }

                foreach (var sr in s.StoredResources.StoredResources)
                {
                    staff.StoredResources.StoredResourcesList.Add(new StoredResource(sr.ResourceModel.GetObject(), sr.Amount, sr.ExpireDate));
                }

                foreach (var sr in s.StoredResources.ReservedStoredResources)
                {
                    staff.StoredResources.ReservedStoredResourcesList.Add(new StoredResource(sr.ResourceModel.GetObject(), sr.Amount, sr.ExpireDate));
                }
            }
        }
    }

    public Staff SpawnStaff(Staff staffPrefab, StaffHeader header, Vector3? position = null, Building currentBuilding = null, bool isBusy = false, bool visible = false)
    {
        if (staffPrefab == null)
        {
            return null;
        }
        // Returns null when the house is full, so callers must handle a null result.
        if (Staff.Count == MaxAssignedStaffCount)
        {
            return null;
        }

        // Only a spawn with no position given counts as spawning at home, which defaults the
        // current building to this one.
        var spawnAtHome = position == null;
        if (position == null)
        {
            position = _spawn.transform.position;
        }

        var staff = Instantiate(staffPrefab, position.Value, Quaternion.identity, GameManager.UserObjectsRoot.transform);
        staff.SetStatistics(header, true);
        staff.SetMesh(global::Staff.Mesh.Default, -1);
        staff.Home = this;

        if (currentBuilding == null && spawnAtHome)
        {
            currentBuilding = this;
        }
        staff.CurrentBuilding = currentBuilding;
        staff.IsBusy = isBusy;

        // Staff inside a building that shows its staff are made visible, overriding the visible
        // argument.
        if (currentBuilding != null && currentBuilding.HideStaffMesh == false)
        {
            visible = true;
        }

        staff.SetVisible(visible);
        Staff.Add(staff);

        if (staff.IsSeason)
        {
            if (header.SeasonsWorkingTo > 0)
            {
                staff.SeasonsWorkingTo = header.SeasonsWorkingTo;
            }
            else
            {
                // Seasonal staff without a saved end time get 90 divided by GameTimeDaysMultiplier
                // added to the current game time; with a multiplier of 3, they end 30 time units
                // from now.
                staff.SeasonsWorkingTo = TimeManager.Instance.GameTime + 90f / TimeManager.GameTimeDaysMultiplier;
            }
        }

        // The hire contract fires only for fresh hires, not for staff rebuilt from a save.
        if(ContractsManager.Instance != null && _loadModel == null)
        {
            ContractsManager.Instance.GetContractByGameplay(ContractGamePlay.Hire);
        }

        return staff;
    }

    public void MoveStaffToHouse(Staff staff)
    {
        staff.transform.position = _spawn.transform.position;
        staff.CurrentBuilding = this;
        staff.ActionBuilding = null;
        staff.ActionField = null;
        staff.IsBusy = false;
        // Visibility follows this building's own HideStaffMesh flag.
        staff.SetVisible(HideStaffMesh == false);
        staff.TooltipAbove.RemoveAll();
    }

    public bool HasAvailableBeds
    {
        get { return Staff.Count < MaxAssignedStaffCount; }
    }

    public override void ShowModal()
    {
        if (ModalActive)
        {
            return;
        }
        var buildingModal = (StaffBuildingModal)Instantiate(Resources.Load<StaffBuildingModal>("HUD/StaffBuildingModal"));
		buildingModal.transform.SetParent(GameManager.UIModelView.Modals);

		buildingModal.Show(this, ShowStaffModal);
    }

    protected override void BuildCompleted()
    {
        base.BuildCompleted();

        if (ContractsManager.Instance != null && _loadModel == null)
        {
            ContractsManager.Instance.GetContractByGameplay(Assets.Scripts.Contracts.ContractGamePlay.CreateBuilding);
        }
    }

    public void ShowStaffModal(Staff staffBase)
    {
        StaffModal.Instantiate(staffBase);
    }

    public void Update()
    {
        if (IsForSeasons)
        {
            for (int index = 0; index < Staff.Count; index++)
            {
                // Busy staff and staff carrying a delivery package are kept until both conditions
                // clear; a SeasonsWorkingTo of zero or less means no end time.
                if (!Staff[index].IsBusy && Staff[index].SeasonsWorkingTo > 0)
                {
                    if (Staff[index].SeasonsWorkingTo < TimeManager.Instance.GameTime && !Staff[index].HasDeliveryPackage)
                    {
                        Staff[index].Dismiss();
                    }
                }
            }
        }
        base.Update();
    }

    public override void Destroy()
    {
        // A building with any resident staff cannot be demolished; a message is shown instead and
        // base.Destroy is skipped.
        if (Staff.Count > 0)
        {
            (MessagesManager.Instance).AddMessage(true,"MESSAGE.CantDemolishNonemptyStaffBuilding", true, null, false);
            return;
        }

        base.Destroy();
    }

    public override SerializableModel GetModel()
    {
        return new StaffBuildingSerializableModel(base.GetModel() as BuildingSerializableModel)
        {
            Staff = Staff.ConvertAll(_ => new StaffHeaderSaveModel(_)).ToArray(),
        };
    }

    private StaffBuildingSerializableModel _loadModel;

    public override void LoadModel(SerializableModel model)
    {
        var m = model as StaffBuildingSerializableModel;

        // Stored even when the cast fails, so a model of the wrong type clears the load state and
        // skips base loading.
        _loadModel = m;

        if (m == null)
            return;

        base.LoadModel(m);

        //assuming that staff will be initialized on Start()
    }
}
