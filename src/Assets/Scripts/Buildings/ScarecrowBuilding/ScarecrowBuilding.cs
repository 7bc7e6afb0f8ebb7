/*
 * Draws a scarecrow's circular range with a projector and highlights the fields inside it.
 * ShowRange works for a placed building: it projects from 20 units above the building and parents
 * the projector to it. ShowRangePreview works for a candidate position: it reuses one projector
 * under the user-objects root and moves it on each call. Both compare each field's horizontal XZ
 * distance with RangeRadius, showing that field's projector inside the range and hiding it
 * outside. HideRange clears every field projector and destroys whichever range projector exists.
 */
using Assets.Scripts;
using UnityEngine;

[AddComponentMenu("Farm Manager/Scarecrow building")]
public class ScarecrowBuilding : Building
{
    private Projector _projector;

    /// <summary>
    /// Radius in world units, used both as the field distance threshold and as the projector's
    /// orthographic size.
    /// </summary>
    public float RangeRadius = 100;
    
    public void Start()
	{
        // Clears any field highlights and leftover projector before the base setup runs.
        HideRange();
        base.Start();
	    BuildingType = BuildingType.Scarecrow;
    }

    public void ShowRange()
    {
        // No range is drawn while the building is still under construction.
        if (IsBeingBuilt)
        {
            return;
        }
        // Destroys any previous projector so repeated calls never stack copies.
        HideRange();
        _projector = Instantiate(Resources.Load<Projector>("RoundsSelectorProjector"));
        _projector.gameObject.layer = UnityEngine.LayerMask.NameToLayer("Selectors");
        _projector.transform.parent = transform;
        _projector.transform.localPosition = Vector3.up * 20;
        _projector.orthographicSize = RangeRadius;

        var fields = LogisticManager.Instance.Fields;

        foreach (var field in fields)
        {
            // The comparison is strict, so a field exactly at RangeRadius counts as outside.
            if (field.transform.position.XZDistance(transform.position) < RangeRadius)
            {
                field.ShowProjector();
            }
            else
            {
                field.HideProjector();
            }
        }
    }

    public void ShowRangePreview(Vector3 position)
    {
        var fields = LogisticManager.Instance.Fields;

        foreach (var field in fields)
        {
            if (field.transform.position.XZDistance(position) < RangeRadius)
            {
                field.ShowProjector();
            }
            else
            {
                field.HideProjector();
            }
        }

        // The projector is created only on the first preview call; later calls just move it.
        if (_projector == null)
        {
            _projector = Instantiate(Resources.Load<Projector>("RoundsSelectorProjector"));
            _projector.gameObject.layer = UnityEngine.LayerMask.NameToLayer("Selectors");
            _projector.orthographicSize = RangeRadius;
            _projector.transform.parent = GameManager.UserObjectsRoot.transform;
        }
        _projector.transform.position = position + Vector3.up * 20;
    }

    public void HideRange()
    {
        var fields = LogisticManager.Instance.Fields;

        foreach (var field in fields)
        {
            field.HideProjector();
        }

        if (_projector != null)
        {
            Destroy(_projector.gameObject);
        }

        _projector = null;
    }

    public override void ShowModal()
    {
        if (ModalActive)
        {
            return;
        }
        var modal = Instantiate(Resources.Load<IrrigationBuildingModal>("HUD/IrrigationBuildingModal"));

        modal.SetTutorial(TutorialPartId.ScareCrowTutorial);
        modal.Show(this);
    }
}
