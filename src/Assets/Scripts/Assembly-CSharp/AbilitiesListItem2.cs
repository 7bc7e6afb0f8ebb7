/*
 * Shows an ability's icon and its level out of five for either a Staff or a StaffHeader, and
 * attaches a tooltip naming the ability.
 */
using UnityEngine;
using UnityEngine.UI;

public class AbilitiesListItem2 : MonoBehaviour {

	[Header( "HUD Objects" )]
	public Image Image;
	public Text Level;

	TooltipInvoker tooltip;


	public void SetData( Staff staff, Ability ability ) {
		Image.sprite = ability.Image;
		// The 0..1 level is truncated to whole steps, so 0.5 gives 2/5.
		int lvl = (int) ( staff.Abilities[ability]*5f ); 
		Level.text = string.Format( "{0}/{1}", lvl, 5 );
		AddTooltip (ability);
	}

	public void SetData( StaffHeader staff, Ability ability ) {
		Image.sprite = ability.Image;


		int lvl = (int) ( staff.Abilities[ability]*5f );
		Level.text = string.Format( "{0}/{1}", lvl,5 );
		AddTooltip (ability);
	}

	void AddTooltip ( Ability ability ) {
		// Any earlier TooltipInvoker is destroyed first, so repeated SetData calls leave only one.
		TooltipInvoker tooltipInvoker = gameObject.transform.GetComponentInChildren<TooltipInvoker>();
		if (tooltipInvoker != null) {
            Destroy (tooltipInvoker);
		}
		tooltip = gameObject.AddComponent<TooltipInvoker>();
		tooltip.Text = string.Format ("ABILITIES.{0}", ability.Name);
	}

	public void OnDestroy(){
		tooltip.OnPointerExit(null);
	}

}
