/*
 * One entry of the resource list: it stores a resource and a callback, and passes that resource
 * back when clicked.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ResourceChooserButton : MonoBehaviour
{
    public Image Image;
    
    private Action<Resource> _onClick;
    private Resource _resource;

    public void SetResource(Resource resource, Action<Resource> onClick)
    {
        _resource = resource;
        _onClick = onClick;
        // With a null resource the prefab's own sprite is kept.
        if (resource != null)
            Image.sprite = resource.Sprite;
    }

    public void ClickAction() => _onClick(_resource);
}
