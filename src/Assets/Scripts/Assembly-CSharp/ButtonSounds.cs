/*
 * Plays UI sounds for the Button it sits on: a hover sound on pointer enter, and on left click
 * either a click sound when the button is interactable or a refusal sound when it is not. Any
 * EventTrigger components on the object are destroyed on awake, on start and on destroy.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent( typeof( Button ) )]
[DisallowMultipleComponent]
public class ButtonSounds : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
{
	Button Component;
	public UnityEngine.Object oldPrefab;
	public bool OnHover = true;
	public bool OnClick = true;
	public bool OnClickDisabled = true;

	public void Awake()
	{
		RemoveET();
	}

	public void Start() 
	{
		Component = GetComponent<Button>();
		if( Component == null ) 
		{
			return;
		}
		RemoveET();
	}

	public void OnPointerClick( PointerEventData eventData )
	{
		// Right and middle clicks play nothing.
		if( eventData.button != PointerEventData.InputButton.Left ) 
		{
			return;
		}
		// The click and refusal sounds can each be turned off with their own flag.
		if( OnClickDisabled && !Component.interactable ) 
		{
			AudioManager.Instance.Play( "ButtonCantDo_01" );
		}
		else if( OnClick && Component.interactable ) 
		{
			AudioManager.Instance.Play( "ButtonClick" );
		}
	}

	public void OnPointerEnter( PointerEventData eventData )
	{
		AudioManager.Instance.Play( "ButtonHover" );
	}

	public void OnDestroy()
	{
		RemoveET();
	}

	public void RemoveET( bool debug = false )
	{
		EventTrigger[] triggers = GetComponents<EventTrigger>(); // remove all event triggers
		foreach( EventTrigger eTrigger in triggers ) 
		{
			if( debug ) { Debug.Log( "destroy even triggers:" + eTrigger.name ); }
			Destroy( eTrigger );
		}
	}
}
