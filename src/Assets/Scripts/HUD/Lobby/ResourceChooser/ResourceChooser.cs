/*
 * Drop-down picker for a market resource. OnClick toggles a scroll list that is rebuilt from the
 * market's priced resources each time it opens. Picking an entry shows that entry's sprite and
 * name, closes the list and raises Listener. The list starts closed and closes again whenever the
 * object is re-enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ResourceChooser : MonoBehaviour
{
    [Serializable]
    public class ChooserListener : UnityEvent<ResourceChooser, Resource>{}
    
    private bool _isOpen;
    private Resource _resource;

    public Resource CurrentResource => _resource;
    
    public GameObject Scroll;
    public GameObject Content;
    public Button Button;
    public Text CurrentResourceText;
    public Image CurrentResourceImage;

    [Header("Prefabs")] 
    public ResourceChooserButton ResourceGridButtonPrefab;

    public ResourceChooser.ChooserListener Listener;
    
    private void Start() => SetOpen(false);

    private void OnEnable() => SetOpen(false);

    /// <summary>
    /// Null means no selection: the image falls back to the grid prefab's sprite and the label is
    /// cleared.
    /// </summary>
    public void SetResource(Resource resource)
    {
        _resource = resource;
        if (resource != null)
        {
            CurrentResourceImage.sprite = resource.Sprite;
            CurrentResourceText.text = resource.DisplayName;
        }
        else
        {
            CurrentResourceImage.sprite = ResourceGridButtonPrefab.Image.sprite;
            CurrentResourceText.text = string.Empty;
        }
    }

    public void OnClick() => SetOpen(!_isOpen);

    /// <summary>
    /// Listener receives this chooser and the picked resource, which is null for the clearing
    /// entry.
    /// </summary>
    public void OnResourceClick(Resource resource)
    {
        SetResource(resource);
        SetOpen(false);

        if (Listener != null)
            Listener.Invoke(this, resource);
    }

    public void SetButtonBackgroundColor(Color color) => Button.image.color = color;

    /// <summary>
    /// Each opening rebuilds the list, so it follows the ResourcesPrices keys as they are at that
    /// moment.
    /// </summary>
    private void SetOpen(bool open)
    {
        _isOpen = open;
        if (_isOpen)
            SetContent(MarketManager.Instance.ResourcesPrices.Keys);
        Scroll.SetActive(open);
    }

    private void SetContent(IEnumerable<Resource> resources)
    {
        foreach (Transform child in Content.transform)
            Destroy(child.gameObject);

        // The first entry carries a null resource, which lets the user clear the choice.
        var g = Instantiate(ResourceGridButtonPrefab);
        g.transform.SetParent(Content.transform);
        g.SetResource(null, OnResourceClick);
        foreach (var resource in resources)
        {
            var gridButton = Instantiate(ResourceGridButtonPrefab);
            gridButton.transform.SetParent(Content.transform);
            gridButton.SetResource(resource, OnResourceClick);
        }
    }

}
