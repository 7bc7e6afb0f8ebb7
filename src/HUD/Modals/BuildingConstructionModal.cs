/*
 * Shows a progress modal for a building still under construction. Show fills the icon, name and
 * progress bar once, and Update keeps the bar in step every frame. When the building reports it is
 * no longer being built, Update asks the building to open its own modal. The details text starts
 * with one localized term and switches once to a second term as soon as progress rises above zero.
 * Instantiate loads and caches the prefab, parents the copy under the HUD modal container, and
 * then calls Show.
 */
using Assets.Scripts.Buildings;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class BuildingConstructionModal : Modal {
    protected Building _building;

    public Image BuildingIcon;
    public Text BuildingName;
    public Text BuildingDetails;
    public Image BuildProgress;

    private bool workInProgress = false;

    /// <summary>
    /// Cached across all instances, so the Resources lookup runs only on the first Instantiate.
    /// </summary>
    private static BuildingConstructionModal _prefab;

    public void Show(Building b) {
        _building = b;
        if (BuildingIcon != null) {
            BuildingIcon.sprite = _building.GetIconSmall;
        }

        if (BuildingName != null) {
            BuildingName.text = _building.DisplayName;
        }

        BuildProgress.fillAmount = _building.BuildProgress;

        // Progress above Mathf.Epsilon counts as started; the workInProgress flag ensures the
        // second term is written only once.
        if (!workInProgress && _building.BuildProgress > Mathf.Epsilon) {
            BuildingDetails.text = LocalizationManager.GetTermTranslation("BuildingUnderConstruction3");
            workInProgress = true;
        }
        else {
            BuildingDetails.text = LocalizationManager.GetTermTranslation("BuildingUnderConstruction2");
        }

        base.Show();
    }

    private void Update() {
        BuildProgress.fillAmount = _building.BuildProgress;
        if (!workInProgress && _building.BuildProgress > Mathf.Epsilon) {
            BuildingDetails.text = LocalizationManager.GetTermTranslation("BuildingUnderConstruction3");
            workInProgress = true;
        }
        // This check runs every frame, so while the building is finished and this modal remains,
        // the building's modal is requested again each frame.
        if (!_building.IsBeingBuilt) {
            _building.ShowModal();
        }
    }

    public override void ShowOnMap() {
        GameManager.CameraController.MoveCamera(_building.transform);
    }

    protected void OnDestroy() {
        _building.ModalActive = false;
    }

    public void Close() {
        if (GameManager.UIModelView != null) {
            GameManager.UIModelView.HideProjector();
        }

        base.Close();
    }

    public static BuildingConstructionModal Instantiate(Building b) {
        if (_prefab == null) {
            _prefab = Resources.Load<BuildingConstructionModal>("HUD/BuildingConstructionModal");
        }

        BuildingConstructionModal modal = Instantiate(_prefab);
        modal.transform.SetParent(GameManager.UIModelView.Modals.transform);
        modal.Show(b);
        return modal;
    }
}
