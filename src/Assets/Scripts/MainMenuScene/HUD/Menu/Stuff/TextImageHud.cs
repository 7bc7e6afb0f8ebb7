/*
 * Pairs a label with an image, and SetData fills both at once.
 */
using UnityEngine;
using UnityEngine.UI;

public class TextImageHud : MonoBehaviour
{
    public Image Image;
    public Text Text;

    public void SetData(string text, Sprite image)
    {
        Image.sprite = image;
        Text.text = text;
    }
}
