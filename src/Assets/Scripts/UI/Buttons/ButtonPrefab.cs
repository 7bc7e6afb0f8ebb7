/*
 * Sets a button's label and, when onClick is given, adds a listener that passes the stored
 * GameObject to onClick.
 */
using UnityEngine;
using UnityEngine.UI;

public class ButtonPrefab : MonoBehaviour
{
    public Text DisplayText;
    public Button Button;

    private GameObject go;

    public void SetData(string text, GameObject gameObject, System.Action<GameObject> onClick = null)
    {
        this.DisplayText.text = text;
        this.go = gameObject;
        if (onClick != null)
            this.Button.onClick.AddListener(() => onClick(this.go));
    }
}
