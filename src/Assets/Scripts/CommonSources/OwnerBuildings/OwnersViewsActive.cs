/*
 * Whenever this object becomes enabled, it tells the linked owners building modal to refresh the
 * view whose number is stored here.
 */
using UnityEngine;

public class OwnersViewsActive : MonoBehaviour
{
    #region Fields
    public int view;
    public OwnersBuildingModal ownersBuildingModal;
    #endregion

    #region Properties
    private void OnEnable()
    {
        ownersBuildingModal.Refresh(view);
    }
    #endregion
}
