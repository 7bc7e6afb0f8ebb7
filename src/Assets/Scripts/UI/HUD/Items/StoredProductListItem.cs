/*
 * Shows one stored product's sprite and amount text, both set by SetData.
 */
using UnityEngine;
using UnityEngine.UI;

public class StoredProductListItem : MonoBehaviour
{
    public Image Image;
    public Text Amount;

    public void SetData(Sprite Sprite, string Amount)
    {

        Image.sprite = Sprite;
        this.Amount.text = Amount;
    }
}
