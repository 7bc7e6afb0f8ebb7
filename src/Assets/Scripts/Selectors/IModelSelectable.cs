// Written for the port: an object that the model selector can place (a building): its renderers
// show the selection, and its info passes from the selector to the placed object.
using System.Collections.Generic;
using UnityEngine;

public interface IModelSelectable
{
    IEnumerable<MeshRenderer> UseAsSelector();
    object GetInfo();
    void SetInfo(object obj);
    // True if the selector stays on after placing one (placing several in a row).
    bool IsMulti();
}
