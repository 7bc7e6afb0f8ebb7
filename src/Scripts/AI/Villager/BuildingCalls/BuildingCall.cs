/*
 * Ties a call to a building, either passed in directly or found after loading by matching the
 * saved BuildingId among LogisticManager's buildings. It also lets the call flag that building
 * with a no-path warning tooltip.
 */
using Assets.Scripts.Machines;
using System.Linq;
using UnityEngine;

public class BuildingCall : Call
{
	/// <summary>
	/// Set by subclasses that drive to the building, such as CuringAnimalsCall, whose Model saves
	/// its pose.
	/// </summary>
	public Vehicle _vehicle;
	#region Constructors

	protected BuildingCall(Building building) : base(building)
	{
		Building = building;
	}

	/// <summary>
	/// Building is null when no registered building has the saved id; subclasses check for this in
	/// Execute.
	/// </summary>
	public BuildingCall(Model model)
    {
        Building = LogisticManager.Instance.Buildings.FirstOrDefault(b => b.Id == model.BuildingId);
    }
    
	#endregion
    
	#region Properties

	public Building Building { get; private set; }
	#endregion

	#region Methods
	/// <summary>
	/// true removes the exclamation tooltip and false adds it with BuildingNoPath; without a
	/// building nothing happens.
	/// </summary>
	public void NoPathForDelivery(bool isPath)
	{
		if (Building == null)
		{
			return;
		}

		if (isPath)
		{
			Building.TooltipAbove.Remove("exclamation");
		}
		else
		{
			Building.TooltipAbove.Add("exclamation", false, Building.gameObject, false, "BuildingNoPath");
		}
	}
	#endregion

	#region Models

	[System.Serializable]
    public class Model : Call.Model
    {
        public System.Guid BuildingId;

        public Model()
        {
        }

        public Model(BuildingCall call) : base(call)
        {
            BuildingId = call.Building.Id;
        }
    }

	#endregion
}
