/*
 * Irrigation building that shows its circular reach with a projector placed 20 units above the
 * ground, sized to RangeRadius. There is one for the placed building, and a movable one for
 * placement previews. At most one projector is held in _projector, and HideRange destroys it.
 */
using UnityEngine;

[AddComponentMenu("Farm Manager/Irrigation building")]
public class IrrigationBuilding : Building
{
    public float RangeRadius = 100f;
    private Projector _projector;

    public new void Start()
    {
        // Clears any projector before base setup runs. BuildingType is set after base.Start.
        HideRange();
	    base.Start();
	    BuildingType = BuildingType.Irrigation;
    }

    public void ShowRange()
    {
        // No range is shown while the building is under construction.
        if (IsBeingBuilt)
        {
            return;
        }
        HideRange();
        _projector = (Projector) Instantiate(Resources.Load<Projector>("RoundsSelectorProjector"));
        _projector.gameObject.layer = LayerMask.NameToLayer("Selectors");
        _projector.transform.parent = transform;
        _projector.transform.localPosition = Vector3.up * 20;
        // The orthographic size is the projector's half-height, so the circle covers RangeRadius.
        _projector.orthographicSize = RangeRadius;
    }

    public void ShowRangePreview(Vector3 position)
    {
        // The preview projector is created once under the user-objects root. Later calls only move
        // it.
        if (_projector == null)
        {
            _projector = (Projector)Instantiate(Resources.Load<Projector>("RoundsSelectorProjector"));
            _projector.gameObject.layer = LayerMask.NameToLayer("Selectors");
            _projector.orthographicSize = RangeRadius;
            _projector.transform.parent = GameManager.UserObjectsRoot.transform;
        }
        _projector.transform.position = position + Vector3.up * 20f;
    }

    public void HideRange()
    {
        if (_projector != null)
        {
            Destroy(_projector.gameObject);
        }
        _projector = null;
    }

    public override void ShowModal()
    {
        if (ModalActive) return;
        var modal = (IrrigationBuildingModal)Instantiate(Resources.Load<IrrigationBuildingModal>(@"HUD/IrrigationBuildingModal"));
        modal.Show(this);
    }
}
