/*
 * Shows resource gains and losses one at a time in a popup. Enqueue adds a StoredResource to a
 * queue and, when nothing is queued or showing, restarts the display coroutine. It also refreshes
 * the owner's warehouse view and fires Changed. Every five real seconds the coroutine shows the
 * next entry, or hides the wrapper when the queue is empty. A left click adds the shown resource
 * to the top bar's watched list.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;

public class DynamicWatchedResource : MonoBehaviour, IPointerClickHandler {
    public Image Icon;
    public Text Amount;
    public GameObject Wrap;
    /// <summary>
    /// Pending entries, shown first-in first-out.
    /// </summary>
    Queue<StoredResource> Resoruces = new Queue<StoredResource>();

    public Resource Resource {
        get; set;
    }

    public Action<Resource> Changed;
    /// <summary>
    /// True from the moment an entry is shown until its five seconds end; Enqueue reads it to
    /// decide whether to restart.
    /// </summary>
    bool IsDisplaing = false;
    public void Start() {
        Wrap.SetActive(false);
    }

    

    public IEnumerator Coroutine() {
        while (true) {
            StoredResource r = null;

            if (Resoruces.Any()) {
                r = Resoruces.Dequeue();
            }

            if (r != null) {
                Resource = r.Resource;
                float amount = r.Amount;
                Wrap.SetActive(true);
                Icon.sprite = Resource.Sprite;
                var tooltip = GetComponent<TooltipInvoker>();
                if (tooltip != null) {
                    tooltip.Text = Resource.DisplayName;
                }
                // The amount is truncated before display, so 4.9 shows as "+4" and -2.7 as "-2".
                // Zero counts as a gain and shows "+0".
                amount = (int)amount;
                if (amount < 0) {
                    Amount.color = new Color32(205, 0, 0, 255);
                    Amount.text = amount.ToString("0");
                } else {
                    Amount.color = new Color(0, 205, 0, 255);
                    Amount.text = "+" + amount.ToString("0");
                }
                IsDisplaing = true;
            } else {
                Wrap.SetActive(false);
            }

            // A realtime wait, so the popup keeps cycling while game time is paused or scaled.
            yield return new WaitForSecondsRealtime(5f);
            IsDisplaing = false;
        }
    }

    public void OnPointerClick(PointerEventData eventData) {
        if (eventData.button == PointerEventData.InputButton.Left) {
            var wr = WatchedResource.Create(Resource);
            TopBar.Instance.WatchedResources.Add(wr);
            TopBar.Instance.WatchedResourcesListToWallet();
        }
    }
    public void Enqueue(StoredResource r) {
        // Returns early if the component's object has already been destroyed.
        if (this == null || this.gameObject == null) {
            return;
        }
        
        // When idle, restarting shows the entry at once instead of after the current five-second
        // wait. Otherwise the running loop picks it up.
        if (!Resoruces.Any() && !IsDisplaing) {
            Resoruces.Enqueue(r);
            StopAllCoroutines();
            StartCoroutine(Coroutine());
        } else {
            Resoruces.Enqueue(r);
        }

        if (OwnersBuildingModal.Instance != null) {
            OwnersBuildingModal.Instance.RefreshWarehouse();
        }
        if (Changed != null) {
            Changed(r.Resource);
        }
    }
}
