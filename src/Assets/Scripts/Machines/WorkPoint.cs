using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// PUBLIC STATIC METHOD
///     >TryCreate<
///     
/// Finds or generates a GameObject named "workpoint" that is a direct child of the provided
///  Machine instance and returns a WorkPoint component appended to it. This
///  only works when this method is invoked on an instance of a machine.
///  
/// Alternatively, the public method 
/// Create() can be used to attempt to add a machineery access point to
/// a specific (different or the same) GameObject.
/// </summary>
public class WorkPoint : UnityEngine.MonoBehaviour
{
	/// <summary>
	/// Attempts to append an instance of the WorkPoint class to the provided
	/// 'workPointGameObject' GameObject.
	/// </summary>
	/// <param name="workPointGameObject">A GameObject to append a WorkPoint instance to.</param>
	/// <returns>Returns an instance of a WorkPoint class or 
	/// null if invalid parameters were provided.</returns>
	public static WorkPoint Create(GameObject workPointGameObject)
	{
		// Null input returns null and changes nothing.
		if(workPointGameObject == null)
		{
			return null;
		}
		// Aligns the point with its parent's orientation.
		workPointGameObject.transform.localRotation = Quaternion.identity;
		// Every call adds another WorkPoint, even if the object already has one.
		WorkPoint workPointRef = (WorkPoint) workPointGameObject.AddComponent(typeof(WorkPoint));
		return workPointRef;
	}

	/// <summary>
	/// Attempts to find or generate a WorkPoint access point and provide a reference
	/// to it to the caller.
	/// </summary>
	/// <param name="parentMachine">A reference to the calling instance of a
	/// Machine that is attempting to find or generate a unique child WorkPoint
	/// access point.</param>
	/// <returns>An instance of the WorkPoint "workpoint" machinery
	/// access point.</returns>
	public static WorkPoint TryCreate(Machine parentMachine)
	{
		// parentMachine must be non-null. When several children match, only the first is used.
		List<GameObject> workPoints = parentMachine.gameObject.FindChildrenWithNameContains(false, true, "workpoint");
		if(workPoints.Count > 0)
		{
			return WorkPoint.Create(workPoints[0]);
		}
		else
		{
			// A new child is created only when no existing child name contains "workpoint".
			GameObject workPointGameObject = new GameObject("workpoint");
			workPointGameObject.transform.SetParent(parentMachine.transform);

			// Set after parenting, so the point lands on the machine's origin.
			workPointGameObject.transform.localPosition = Vector3.zero;

			return WorkPoint.Create(workPointGameObject);
		}
		
	}

}
