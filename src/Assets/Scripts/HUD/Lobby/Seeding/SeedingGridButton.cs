/*
 * Grid entry for a seed resource: it shows the resource's sprite and hands the resource to the
 * stored callback on click.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class SeedingGridButton : MonoBehaviour
{
    public Image Image;
    
    private Action<SeedResource> _onClick;
    private SeedResource _res;

    public void SetResource(SeedResource res, Action<SeedResource> onClick)
    {
        Image.sprite = res.Sprite;
        _onClick = onClick;
        _res = res;
    }
    
    public void ClickAction() => _onClick(_res);
}
