/*
 * A list row naming one staff member; clicking it passes the row itself to the callback, which can
 * read Staff from it.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class AssignedStaffListItem : MonoBehaviour {
	System.Action<AssignedStaffListItem> _onClick;
    public Text TextNameSurname;

	public Staff Staff {
		get;
		private set;
	}

	public void SetData( Staff staff, System.Action<AssignedStaffListItem> onClick ) {
		this.Staff = staff;
		_onClick = onClick;
		if( this.Staff != null ) {
            TextNameSurname.text = this.Staff.FullName;
		}
	}

	public void OnClick() {
		if( _onClick != null ) {
			_onClick(this);
		}
	}
}
