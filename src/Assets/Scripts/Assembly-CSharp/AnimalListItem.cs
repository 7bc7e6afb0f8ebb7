/*
 * A clickable list row for one animal. The static Instantiate loads the prefab from Resources
 * once, parents a copy without keeping its world position, and fills it. Click passes the row's
 * animal to the stored callback.
 */
using Assets.Scripts.AI;
using UnityEngine;
using UnityEngine.UI;

public class AnimalListItem : MonoBehaviour {

	[Header("HUD Objects")]
	public Text Name;
	public Image Icon;

	public Animal Animal {get;private set;}

	private System.Action<Animal> _onClick;
	private static AnimalListItem _prefab;

	public void SetData( Animal animal, System.Action<Animal> onClick ) {
		Animal = animal;
		_onClick = onClick;
		// A null animal leaves the name and icon unchanged, and Click then reports null.
		if( Animal != null ) {
			Name.text = Animal.LocalizedName;
            Icon.sprite = Animal.Sprite;
		}
	}

	public void Click() {
		if( _onClick != null ) {
			_onClick( Animal );
		}
	}

	public static AnimalListItem Instantiate( Transform parent, Animal animal, System.Action<Animal> onClick ) {
		if( _prefab == null ) {
			_prefab = Resources.Load<AnimalListItem>( "HUD/AnimalListItem" );
		}
		var aListItem = Instantiate( _prefab ); 
		aListItem.transform.SetParent( parent, false );
		aListItem.SetData( animal, onClick );
		return aListItem;
	}
}
