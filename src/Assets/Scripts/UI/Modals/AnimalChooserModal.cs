/*
 * Lets the player pick an animal in a modal. Choose loads the prefab from Resources once, keeps it
 * in a static field and shows a new copy each call. Show stores the callback and adds one list
 * item per animal, or shows the empty message instead.
 */
using Assets.Scripts.AI;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class AnimalChooserModal : BuildingModal
{
    private Action<Animal> _onResourceClick;

    [Header("HUD Objects")]
    public GameObject ListContainer;
    public Text NoAnimalsMessage;

    private static AnimalChooserModal _prefab;

    public void Show(Action<Animal> onResourceClick, List<Animal> list)
    {
        _onResourceClick = onResourceClick;
        RefreshControls(list);
        Show();
    }

    private void RefreshControls(List<Animal> list)
    {
        if (list != null && list.Count > 0)
        {
            NoAnimalsMessage.gameObject.SetActive(false);
            foreach (var r in list)
            {
                // Items are only added, never cleared; each modal is a fresh copy from Choose.
                AnimalListItem.Instantiate(ListContainer.transform, r, OnResourceListItemClick);
            }
        }
        else
        {
            NoAnimalsMessage.gameObject.SetActive(true);
        }
    }

    private void OnResourceListItemClick(Animal animal)
    {
        if (_onResourceClick != null)
        {
            // The callback is optional; the modal closes after any pick either way.
            _onResourceClick(animal);
        }
        Close();
    }

    public static AnimalChooserModal Choose(Action<Animal> selected, List<Animal> list)
    {
        if (_prefab == null)
        {
            _prefab = Resources.Load<AnimalChooserModal>("HUD/AnimalChooserModal");
        }

        var modal = Instantiate(_prefab);
        modal.Show(selected, list);
        return modal;
    }
}
