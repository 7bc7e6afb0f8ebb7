/*
 * When enabled, refreshes the stored view number on the first assigned modal: animals, then
 * production, then apiary.
 */
using UnityEngine;

public class RefreshView : MonoBehaviour
{
    #region Fields
    public int view;
    
    public AnimalsBuildingModal animalsBuildingModal;
    public ProductionBuildingModal productionBuildingModal;
    public ApiaryBuildingModal apiaryBuildingModal;
    #endregion

    #region Properties
    private void OnEnable()
    {
        // Only one modal is refreshed even if several are assigned, following this order of
        // priority.
        if (animalsBuildingModal != null) animalsBuildingModal.RefreshView(view);
        else if (productionBuildingModal != null) productionBuildingModal.RefreshView(view);
        else if(apiaryBuildingModal != null) apiaryBuildingModal.RefreshView(view);
    }
    #endregion
}
