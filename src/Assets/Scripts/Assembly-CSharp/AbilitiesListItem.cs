/*
 * Shows one ability of a staff member as a list row and lets the player pay to train it. SetData
 * stores the staff, ability and callback, fills the fixed texts and calls Refresh. Refresh reads
 * the 0..1 level from staff.Abilities to set the bar, the n/5 text and the price button. Train
 * raises the level by 0.2, refreshes the row, then fires the callback.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class AbilitiesListItem : MonoBehaviour {

	[Header( "HUD Objects" )]
	public Image Image;
	public Text Name;
	public Image Progress;
	public Text PriceText;
	public Text ValueText;
	public Text Description;

	Staff _staff;
	Ability _ability;
	Action _changed;

	public void SetData( Staff staff, Ability ability, Action changed ) {
		_staff = staff;
		_ability = ability;

		Image.sprite = _ability.Image;
		Name.text = _ability.LocalizedName;
		Description.text = _ability.LocalizedDescription;
		_changed = changed;
		// The 'Seasons' ability gets no train button: the button on the price text's parent is
		// hidden.
		if (ability.name == "Seasons"){
			Button btn = PriceText.transform.parent.GetComponent<Button> ();
			if (btn != null) {
				btn.gameObject.SetActive (false);
			}
		}
		Refresh();
	}
		
	public void Refresh() 
	{
		Progress.fillAmount = _staff.Abilities[_ability];
		bool placeTaken = false;
		// A level of exactly 1 is full, so the price row is hidden.
		if (_staff.Abilities [_ability] == 1) {
			PriceText.transform.parent.gameObject.SetActive (false);
		} else {
			
			float price = _staff.TrainPrice( _ability );
			if (price < 0) {
				placeTaken = true;
			}
			if (placeTaken) {
				PriceText.text = string.Format( "{0}", 0);
			} else {
				PriceText.text = string.Format( "{0}", price );
			}
			PriceText.color = placeTaken ? GameManager.Wallet.Cash >= 0 ? Color.green : Color.red : Color.white;
		}
		// The level is shown out of five and truncated, so 0.5 shows as 2/5.
		ValueText.text = string.Format( "{0}/5", (int)( _staff.Abilities[_ability]*5) );
		Button button = PriceText.transform.parent.GetComponent<Button>();
		if( button != null ) {
			button.interactable = placeTaken ? true : _staff.TrainPrice(_ability) <= GameManager.Wallet.Cash;
		}
	}

	public void Train() {
		_staff.Train( _ability, 0.2f );

		Refresh();

		if( _changed != null ) {
			_changed();
		}
	}
}
