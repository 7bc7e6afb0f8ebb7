/*
 * A pooled HUD tile that shows an animal's sprite, a bar and a sick marker. Instantiate reuses a
 * tile from PoolManager's queue when one is waiting; otherwise it copies the prefab, which is
 * loaded from Resources only once. Return parks the tile under the pool object, hides it and
 * queues it for reuse.
 */
using Assets.Scripts.AI;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class AnimalRectangleItem : MonoBehaviour {
    [Header("HUD Objects")]
    public Image AnimalSprite;
    public Image AnimalProgress;
    public GameObject SickIcon;
    private Animal animal;
    private static AnimalRectangleItem prefab;

    public bool IsSick { get; private set; }



    public void SetData(Animal animal) {
        AnimalSprite.sprite = animal.Sprite;
        // The bar combines health and age: health 0.8 at age 0.25 fills 0.8 × 0.75 = 0.6.
        AnimalProgress.fillAmount = animal.Health * (1 - animal.Age);
        IsSick = animal.IsSick;
        SickIcon.gameObject.SetActive(IsSick);

    }

    public void Return() {
        if (PoolManager.Instance ==null)
        {
            return;
        }
        transform.SetParent(PoolManager.Instance.transform, false);
        gameObject.SetActive(false);
        PoolManager.Instance.AnimalRectangleItemsPool.Enqueue(this);
    }

    public void UpdateItem() {
    }



    public static AnimalRectangleItem Instantiate(Transform parent, Animal animal, AnimalRectangleItem aRectangleItem = null) {
        if (prefab == null) {
            prefab = Resources.Load<AnimalRectangleItem>("HUD/AnimalRectangleItem");
        }
        // A pooled tile was deactivated by Return, so it is turned back on before use.
        if (PoolManager.Instance.AnimalRectangleItemsPool.Any()) {
            aRectangleItem = PoolManager.Instance.AnimalRectangleItemsPool.Dequeue();
            aRectangleItem.gameObject.SetActive(true);
        }
        else {
            aRectangleItem = Instantiate(prefab); 
        }

        aRectangleItem.transform.SetParent(parent, false);
        aRectangleItem.SetData(animal);
        return aRectangleItem;
    }
}
