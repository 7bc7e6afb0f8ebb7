/*
 * Shows a fill level by scaling and raising a plane instance parented under this object.
 * CreateAllTypes attaches the component to the first child whose name contains "harvest", or
 * returns null if there is none. SetPlane must supply a plane before SetFill has any effect.
 */
using System.Collections.Generic;

using UnityEngine;

public class Harvest : MonoBehaviour 
{
	public static Harvest Create( GameObject parent, GameObject gameObject )
	{
		if( gameObject == null )
		{
			return null;
		}
		Harvest harvest = gameObject.AddComponent< Harvest >();
		return harvest;
	}

    public static Harvest CreateAllTypes(GameObject parent)
	{
		List< GameObject > harvestsObject = Extensions.FindChildrenWithNameContains(parent.gameObject, true, true, new string[] { "harvest"} );

		if ( harvestsObject.Count > 0 )
		{
			return Create ( parent, harvestsObject[0] );
		}
        
        return null;
	}

	void Awake()
	{
		_meshRenderer = gameObject.GetComponent< MeshRenderer >();
		// Returns early here, since no plane exists yet.
		SetFill( 0.0f );
	}

	// [0,1]
	public void SetFill( float fill )
	{
		if ( _planeInstance == null )
		{
			return;
		}
		// Mathf.Lerp clamps fill to the range 0 to 1. Fill 0.5 gives height 4.25 and y position
		// 0.35.
		float height = Mathf.Lerp( NoHarvestHeigth, FullHarvestHeigth, fill );
		float yPos = Mathf.Lerp( NoHarvestYPos, FullHarvestYPos, fill );
		_planeInstance.transform.localScale = new Vector3( 1.0f, height, 1.0f );
		_planeInstance.transform.localPosition = new Vector3( 0.0f, yPos, 0.0f );
	}

	public void SetPlane( GameObject planePrefab )
	{
		if ( planePrefab == null )
		{
			return;
		}
		if ( _planeInstance != null )
		{
			Destroy( _planeInstance );
		}
		_planeInstance = Instantiate( planePrefab );
		// Passing true keeps the world position. Local position and rotation are then reset so the
		// plane sits at this object's origin.
		_planeInstance.transform.SetParent( transform, true );
		_planeInstance.transform.localPosition = Vector3.zero;
		_planeInstance.transform.localRotation = Quaternion.identity;
	}

	public void Set( FoliageResource resource, float fill )
	{
		// A null HarvestChestTrailerPlane keeps the existing plane, and the fill is applied to it.
		SetPlane( resource.HarvestChestTrailerPlane );
		SetFill( fill );
	}

	const float NoHarvestHeigth = 0.5f;
	const float FullHarvestHeigth = 8.0f;

	const float NoHarvestYPos = 0.0f;
	const float FullHarvestYPos = 0.7f;

	MeshRenderer _meshRenderer;
	GameObject _planeInstance;
}
