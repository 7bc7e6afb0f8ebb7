/*
 * A row in a work-assignment modal that pairs one machine with the staff who will run it. SetData
 * builds or reuses a MachinePicker for the allowed machine types and remembers the first non-empty
 * type list as the original. When a machine is chosen, the staff pickers are rebuilt with one per
 * socket, the row grows to fit, and UpdateMachinesUsage fires. Clear empties the pickers and
 * restores the original types. AutoFill picks a machine if none is chosen, then fills each staff
 * slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class FieldMachineListItem : MonoBehaviour {

	public Transform MichneContainer;
	public Transform StaffContainer;
	public MachinePicker MachinePicker;
	public List<StaffPicker> StaffPickers;
	public Action UpdateMachinesUsage;
	Modal _modal;
	LayoutElement _layoutElement;
	float _initialMinHeight;
	bool _pickButtonActive;
	bool _orchardWork;
    /// <summary>
    /// The minimum number of staff slots; a machine with more sockets gets more.
    /// </summary>
    public int StaffSockets = 0;


    public Machine Value {
		get;
		private set;
	}

	public List<Staff> SelectedStaff {
		get {
			// Only filled pickers, in picker order.
			return StaffPickers.Where( item=>item.Value != null ).Select( item=>item.Value ).ToList();
		}
	}

	public Staff SelectedFirstStaff {
		get {
			return StaffPickers.Where( item=>item.Value != null ).Select( item=>item.Value ).FirstOrDefault();
		}
	}

	public void SetData( Modal modal, bool pickButtonActive = true, Action updateMachinesUsage = null, bool clear = true, bool orchardWork = false, params string[] machineType ) {
		_machineType = machineType;
        // Only the first call that passes types sets the original list. Later calls change only
        // _machineType, and Clear restores the first list.
        if (_machineTypeOrginal == null || _machineTypeOrginal.Count() == 0) {
            _machineTypeOrginal = machineType;
        }
		_modal = modal;
		_pickButtonActive = pickButtonActive;
		_orchardWork = orchardWork;

		StaffPickers = new List<StaffPicker>();

		if( MachinePicker != null ) {
			// With clear set, the picker is replaced by a new instance; otherwise the existing one
			// is reconfigured in place.
			if( clear ) {
				Destroy( MachinePicker.gameObject );
				MachinePicker = MachinePicker.Instantiate( MichneContainer, modal, machineType, MachineChoosen, _pickButtonActive, orchardWork );
			} else {
				MachinePicker.SetData( modal, machineType, MachineChoosen, _pickButtonActive, orchardWork );
			}
		} else {
			MachinePicker = MachinePicker.Instantiate( MichneContainer, modal, machineType, MachineChoosen, _pickButtonActive, orchardWork );
		}
		UpdateMachinesUsage = updateMachinesUsage;

		_layoutElement = GetComponent<LayoutElement>();
		// The base height is saved so Refresh can scale it by socket count.
		_initialMinHeight = _layoutElement.minHeight;
	}

	void MachineChoosen( Machine machine ) {
		_modal.IsPinned = false;
		Value = machine;
		Refresh();
	}

	public string[] _machineType {
		get;
		private set;
	}

	public string[] _machineTypeOrginal {
		get;
		private set;
	}
	void Refresh() {
        
		// Old staff pickers are destroyed and the list emptied before rebuilding, so no earlier
		// selections remain.
		foreach( Transform child in StaffContainer ) {
			Destroy( child.gameObject );
		}
		StaffPickers.Clear();

		if( Value != null ) {
			// The fifth argument passed to StaffPicker.Instantiate is true for every machine
			// except a Vehicle.
			var BlockStaff = !( Value is Assets.Scripts.Machines.Vehicle );
			// The slot count is the larger of the machine's sockets and StaffSockets, so 1 socket
			// with StaffSockets 2 gives 2 pickers.
			for( int i = 0; i < Mathf.Max(Value.StaffSockets.Length, StaffSockets); i++ ) {
				StaffPickers.Add( StaffPicker.Instantiate( StaffContainer, _modal, null, null, BlockStaff, "Machines" ) );
			}
			// Height scales only with the machine's sockets: 3 sockets on a 40 minimum height
			// gives 120, while 0 sockets keeps 40.
			_layoutElement.minHeight = Mathf.Max( _initialMinHeight, _initialMinHeight * Value.StaffSockets.Length );
		}

		if( UpdateMachinesUsage != null ) {
			UpdateMachinesUsage();
		}
	}

	public void Clear() {
		foreach( StaffPicker staffPicker in StaffPickers ) {
			staffPicker.Clear();
		}
		_machineType = _machineTypeOrginal;
        MachinePicker.Clear(_machineTypeOrginal);
	}

	public void AutoFill( Vector3? target = null ) {
		// A machine that is already chosen is kept, but staff are still filled, optionally toward
		// target.
		if( Value == null ) {
			MachinePicker.AutoFill( _machineType );
		}
		foreach( StaffPicker staffPicker in StaffPickers ) {
			staffPicker.AutoFill( "Machines", target );
		}
	}
}
