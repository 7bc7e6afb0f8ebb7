// Written for the port: a resource that the player watches in the top bar (prefab
// Resources/HUD/WatchedResource, with an Icon and an Amount text): it shows the amount in store
// and, clicked, lets the player choose another resource (TopBar.ChooseResource).
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class WatchedResource : MonoBehaviour, IPointerClickHandler
{
    public Image Icon;
    public Text Amount;

    public Resource Resource { get; private set; }

    public static WatchedResource Create(Resource resource)
    {
        var item = Instantiate(Resources.Load<WatchedResource>("HUD/WatchedResource"));
        item.transform.SetParent(TopBar.Instance.WatchedResourceAdd.transform.parent, false);
        item.SetData(resource);
        return item;
    }

    public void SetData(Resource resource)
    {
        Resource = resource;
        if (Icon != null)
        {
            Icon.sprite = resource.Sprite;
        }
        var tooltip = GetComponent<TooltipInvoker>();
        if (tooltip != null)
        {
            tooltip.Text = resource.DisplayName;
        }
        Refresh();
    }

    private void OnEnable()
    {
        StartCoroutine(RefreshCoroutine());
    }

    private IEnumerator RefreshCoroutine()
    {
        var wait = new WaitForSecondsRealtime(1f);
        while (true)
        {
            Refresh();
            yield return wait;
        }
    }

    private void Refresh()
    {
        if (Resource == null || Amount == null || LogisticManager.Instance == null)
        {
            return;
        }
        Amount.text = Resource.AmountWithMeasure(LogisticManager.Instance.GetResourceAmount(Resource), true);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            TopBar.Instance.ChooseResource(this);
        }
    }
}
