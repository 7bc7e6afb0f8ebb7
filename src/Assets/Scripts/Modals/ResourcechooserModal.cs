/*
 * Shows a filtered, searchable list of resources and passes the one the player clicks to the
 * caller's callback before closing. Choose creates the modal from a cached prefab. Show stores the
 * filters, starts a build, and hooks both the search field and the top bar's watched-resource
 * event to RefreshControls. RefreshControls restarts the Test coroutine. With no resource, Test
 * rebuilds the whole list; otherwise it only refreshes that resource's row and position. OnDestroy
 * undoes the registrations made in Show.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Models;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ResourceChooserModal : BuildingModal
{
    private Action<StoredResource> _onResourceClick;
    private Type _resoruceType;
    private string[] _exclude;

    [Header("HUD Objects")]
    public GameObject ListContainer;
    public Text NoResourceMessage;
    public InputField Input;


    /// <summary>
    /// Rows that the per-resource path in Test searches and reorders; the list is filled while the
    /// non-stored entries are built.
    /// </summary>
    private List<ResourceListItem> items = new List<ResourceListItem>();
    private bool _isGlasshouse;
    Coroutine co;
    private static ResourceChooserModal _prefab;

    public void Show(Action<StoredResource> onResourceClick, Type resourceType, bool isGlasshouse, string[] exclude = null)
    {
        _onResourceClick = onResourceClick;
        _resoruceType = resourceType;
        _isGlasshouse = isGlasshouse;
        _exclude = exclude;

        RefreshControls();
        base.Show(null, true, true);

        Input.onValueChanged.AddListener((value) =>
        {
            RefreshControls();
        });

        UiManager.Instance.RegisterInput(Input);

        TopBar.Instance.DynamicWatchedResource.Changed += RefreshControls;
    }


    public void RefreshControls(Resource r = null)
    {
        // A coroutine can't be started on an inactive GameObject, so refreshes are skipped while
        // the modal is hidden.
        if (!gameObject.activeSelf) return;

        // Stopping the previous run keeps two builds from adding rows to the same container at
        // once.
        if (co != null)
            StopCoroutine(co);
        co = StartCoroutine(Test(r));
    }

    private IEnumerator Test(Resource r = null)
    {
        var warehouses = FindObjectsOfType<WarehouseBuilding>();
        // Merges every warehouse's entries by resource. Amounts are summed, and the expiry is the
        // earliest among entries holding more than Mathf.Epsilon. The result is sorted largest
        // amount first.
        List<StoredResource> storedResources = warehouses
            .SelectMany(item => item.StoredResources.StoredResourcesList)
            .GroupBy(item => item.Resource)
            .Select(item => new StoredResource(item.Key,
                amount: item.Sum(item2 => item2.Amount),
                expireDate: item.Where(item2 => item2.Amount > Mathf.Epsilon).Min(item3 => item3.ExpireDateWithOffset)))
            .OrderByDescending(item => item.Amount)
            .ToList();

        var allOtherResources = GameManager.AllResources
            .Where(item => !storedResources.Any(item2 => item2.Resource == item))
            .OrderByDescending(item => LogisticManager.Instance.GetResourceAmount(item))
            .ToList();

        if (r == null)
        {
            // Full rebuild: old rows are destroyed and the list is reset before rows are created
            // again.
            foreach (Transform item in ListContainer.transform)
            {
                Destroy(item.gameObject);
            }
            items.Clear();

            NoResourceMessage.gameObject.SetActive(false);

            foreach (var storedResource in storedResources)
            {
                if (_exclude != null && _exclude.Contains(storedResource.Resource.DisplayName))
                    continue;
                // The search is a case-insensitive substring match on the localized name, so an
                // empty field matches every entry.
                if (!storedResource.Resource.LocalizedName.ToLower().Contains(Input.text.ToLower()))
                    continue;
                if (_resoruceType != null && !_resoruceType.IsInstanceOfType(storedResource.Resource))
                    continue;
                if (_isGlasshouse && _resoruceType == typeof(SeedResource))
                {
                    var sr = storedResource.Resource as SeedResource;
                    if (sr.CanPlantInGlassHouse == false) continue;
                }

                ResourceListItem.Instantiate(ListContainer.transform, storedResource, OnResourceListItemClick);

                // Waits a frame after each row, so a long list is built over several frames.
                yield return new WaitForEndOfFrame();
            }

            foreach (var resource in allOtherResources)
            {
                if (_exclude != null && _exclude.Contains(resource.DisplayName))
                    continue;
                if (!resource.LocalizedName.ToLower().Contains(Input.text.ToLower()))
                    continue;
                if (_resoruceType != null && !_resoruceType.IsInstanceOfType(resource))
                    continue;
                // Non-stored entries must also be buyable in the current scenario, and an
                // OtherResource must also be visible in the market.
                if (resource is OtherResource && !resource.VisibleInMarket)
                    continue;
                if (!Scenerio.CanBuyResource(resource.DisplayName))
                    continue;
                if (_isGlasshouse && _resoruceType == typeof(SeedResource))
                {
                    var sr = resource as SeedResource;
                    if (sr.CanPlantInGlassHouse == false) continue;
                }

                float amount = LogisticManager.Instance.GetResourceAmount(resource);
                items.Add(ResourceListItem.Instantiate(
                    ListContainer.transform, new StoredResource(resource, amount), OnResourceListItemClick));

                yield return new WaitForEndOfFrame();
            }
        }
        else
        {
            // Finds the row for r, sets its amount from the merged total, and moves it to the
            // first position holding a smaller amount.
            for (var i = 0; i < items.Count; i++)
            {
                var listItem = items[i];
                if (listItem.Resource.Resource.DisplayName == r.DisplayName)
                {
                    foreach (var storedResource in storedResources)
                    {
                        if (storedResource.Resource.DisplayName == r.DisplayName)
                        {
                            listItem.UpdateAmount(storedResource.Amount);
                            for (var j = 0; j < items.Count; j++)
                            {
                                if (items[j].Resource.Amount < storedResource.Amount)
                                {

                                    // Inserting first shifts the old slot up when j <= i. Example:
                                    // amounts are 50, 30, 10, and the row at i = 2 rises to 40, so
                                    // j = 1. After the insert the row also sits at index 3, which
                                    // is removed, and the row becomes sibling 1. When j > i,
                                    // removal is at i and the sibling index is j - 1.
                                    items.Insert(j, listItem);
                                    items.RemoveAt(j <= i ? i + 1 : i);
                                    listItem.transform.SetSiblingIndex(j <= i ? j : j - 1);

                                    break;
                                }
                            }
                            break;
                        }
                    }
                    break;
                }
            }
        }

        yield return new WaitForEndOfFrame();
    }

    private void OnResourceListItemClick(StoredResource resource)
    {
        _onResourceClick?.Invoke(resource);
        Close();
    }

    public static ResourceChooserModal Choose(Action<StoredResource> selected, Type resourceType, bool isGlasshouse = false, string[] exclude = null)
    {
        if (_prefab == null)
            _prefab = Resources.Load<ResourceChooserModal>("HUD/ResourceChooserModal");

        var obj = Instantiate(_prefab);
        obj.transform.SetParent(GameManager.UIModelView.Modals, false);

        obj.Show(selected, resourceType, isGlasshouse, exclude);

        return obj;
    }

    /// <summary>
    /// Calls Return on each row under the container, then unregisters the input and unsubscribes
    /// from the event that Show hooked.
    /// </summary>
    public void OnDestroy()
    {
        foreach (var item in ListContainer.GetComponentsInChildren<ResourceListItem>())
        {
            item.Return();
        }

        UiManager.Instance.UnregisterInput(Input);
        TopBar.Instance.DynamicWatchedResource.Changed -= RefreshControls;
        base.OnDestroy();
    }
}
