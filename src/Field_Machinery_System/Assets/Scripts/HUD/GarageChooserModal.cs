/*
 * Lets the player pick a garage from a list. Choose creates the modal among the other modals, and
 * Show hides those modals and fills the list. Clicking an item passes its garage to the caller's
 * callback and closes the chooser. When no garage qualifies, the callback receives null at once.
 * OnDestroy brings the hidden modals back.
 */
using UnityEngine;
using System;

public partial class GarageChooserModal : BuildingModal
{
    [Header("HUD Objects")]
    public GameObject GaragesListContainer;

    private GarageListItem _garageListItemPrefab;
    public Action<GarageBuilding> _onGarageClick;

    private static GarageChooserModal _prefab;

    public void Show(Action<GarageBuilding> selected, bool onlyAvailable, Machine m)
    {
        _onGarageClick = selected;
        _garageListItemPrefab = Resources.Load<GarageListItem>("HUD/GarageListItem");
        RefreshControls(onlyAvailable, m);

        Show();

        GameManager.UIModelView.HideModals();
    }

    private void RefreshControls(bool onlyAvailable, Machine m)
    {
        var garages = LogisticManager.Instance.GetAllBuildings<GarageBuilding>();

        foreach (Transform item in GaragesListContainer.transform)
        {
            Destroy(item.gameObject);
        }

        bool createdItem = false;

        foreach (var garage in garages)
        {
            // With onlyAvailable set, garages still being built, waiting for a path, or without a
            // free slot for machine m are left out.
            if (onlyAvailable)
            {
                if (garage.IsBeingBuilt || !garage.HasFreeSlot(m) || garage.IsWaitingForPath)
                {
                    continue;
                }
            }
            
            createdItem = true;

            var item = Instantiate(_garageListItemPrefab);
            item.transform.SetParent(GaragesListContainer.transform);
            var garageListItem = item.GetComponent<GarageListItem>();
            garageListItem.SetData(garage, OnGarageListItemClick);
        }

        // An empty list is never shown: the callback gets null and Close runs straight away.
        if (!createdItem)
        {
            OnGarageListItemClick(null);
        }
    }

    private void OnGarageListItemClick(GarageBuilding garage)
    {
        if (_onGarageClick != null)
        {
            _onGarageClick(garage);
        }

        Close();
    }

    public static GarageChooserModal Choose(
        Action<GarageBuilding> selected, bool onlyAvailable, Machine m)
    {
        if (_prefab == null)
        {
            _prefab = Resources.Load<GarageChooserModal>("HUD/GarageChooserModal");
        }
        var obj = Instantiate(_prefab);
        obj.transform.SetParent(GameManager.UIModelView.Modals, false);
        obj.Show(selected, onlyAvailable, m);

        // The chooser is offset 500 units to the right in its parent's local space.
        obj.transform.localPosition += new Vector3(500, 0, 0);
        return obj;
    }

    /// <summary>
    /// Restores the modals hidden in Show before the base cleanup runs.
    /// </summary>
    private new void OnDestroy()
    {
        if (_prefab != null)
        {
            Close();
        }
        GameManager.UIModelView.ShowModals();
        
        base.OnDestroy();
    }
}
