/*
 * A slot in a modal for picking one machine. ChooseMachine, or clicking the machine already shown,
 * pins the modal and opens the chooser. The chooser receives the allowed types and the machines
 * picked in sibling rows. The choice returns through MachineChoosen, which unpins the modal,
 * redraws the slot and calls the owner's callback. The held machine is flagged
 * ReservedByMachinePicker and unflagged when it is replaced, cleared or the picker is destroyed.
 * AutoFill takes a machine from the chooser's lookup without showing the chooser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class MachinePicker : MonoBehaviour
{
  public Transform Container;
  public Transform EmptyContainer;

  public Machine Value { get; private set; }
  public Button pickButton;

  Modal _modal;
  string[] _type;
  bool orchardWork = false;
  Action<Machine> _machineSelected;

  #region Setup methods

  public void SetData(Modal modal, string[] type, Action<Machine> machineSelected, bool pickButtonActive, bool orchardWork)
  {
    this._modal = modal;
    this._type = type;
    this._machineSelected = machineSelected;
    pickButton.interactable = pickButtonActive;
    this.orchardWork = orchardWork;
  }

  public void ChooseMachine()
  {
    _modal.IsPinned = true;
    MachineChooserModal.Choose(MachineChoosen, _type, OtherMachines(), true, orchardWork);
  }

  /// <summary>
  /// Matches MachineListItem's click signature so the displayed row can reopen the chooser; the
  /// passed machine is ignored.
  /// </summary>
  private void ChooseMachineInner(Machine s)
  {
    _modal.IsPinned = true;
    MachineChooserModal.Choose(MachineChoosen, _type, OtherMachines(), true, orchardWork);
  }

  /// <summary>
  /// Gathers the machines shown in MachineListItem rows under the parent of the enclosing
  /// FieldMachineListItem. It skips this picker's own value by Id and hands the result to the
  /// chooser.
  /// </summary>
  public List<Machine> OtherMachines()
  {
    var parent = GetComponentInParent<FieldMachineListItem>().transform.parent;
    if (parent == null)
      return null;

    var fieldListItems = parent.GetComponentsInChildren<MachineListItem>().Where(item => item.GetMachine() != null);
    if (fieldListItems == null)
      return null;

    var otherMachines = new List<Machine>();
    foreach (var listItem in fieldListItems)
    {
      if (Value != null && listItem.GetMachine().Id == Value.Id)
        continue;

      otherMachines.Add(listItem.GetMachine());
    }

    return otherMachines;
  }

  void MachineChoosen(Machine machine)
  {
    // The old value is released before the callback runs, and the new one is reserved after it.
    if (Value != null)
      Value.ReservedByMachinePicker = false;

    _modal.IsPinned = false;
    Value = machine;
    Refresh();
    if (_machineSelected != null)
      _machineSelected(machine);

    if (Value != null)
      Value.ReservedByMachinePicker = true;
  }

  private void Refresh()
  {
    // Destroy takes effect at the end of the frame, so the old rows still exist until then.
    foreach (Transform tr in Container)
      Destroy(tr.gameObject);

    if (Value != null)
    {
      MachineListItem.Instantiate(Container, Value, ChooseMachineInner);
      Container.gameObject.SetActive(true);
      EmptyContainer.gameObject.SetActive(false);
    }
    else
    {
      Container.gameObject.SetActive(false);
      EmptyContainer.gameObject.SetActive(true);
    }
  }


  /// <summary>
  /// Clearing runs MachineChoosen(null), so the callback receives null and the empty placeholder
  /// shows. The new type list only applies to later choices.
  /// </summary>
  public void Clear(string[] type)
  {
    if (Value != null)
    {
      Value.ReservedByMachinePicker = false;
      Value = null;
      MachineChoosen(null);
    }
    _type = type;
  }

  public static MachinePicker Instantiate(Transform parent, Modal modal, string[] type, Action<Machine> machineSelected, bool pickButtonActive, bool orchardWork = false)
  {
    MachinePicker item = UnityEngine.Object.Instantiate(Resources.Load<MachinePicker>("HUD/MachinePicker"));
    item.transform.SetParent(parent, false);
    item.SetData(modal, type, machineSelected, pickButtonActive, orchardWork);
    return item;
  }

  public Machine AutoFill(string[] machineType)
  {
    // The result may be null, which clears the slot the same way Clear does.
    var machine = MachineChooserModal.GetMachine(machineType, orchardWork, OtherMachines());
    MachineChoosen(machine);
    return machine;
  }

  void OnDestroy()
  {
    if (Value != null)
      Value.ReservedByMachinePicker = false;
  }
  #endregion
}
