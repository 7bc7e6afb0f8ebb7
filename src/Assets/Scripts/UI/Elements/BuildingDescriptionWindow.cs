/*
 * Each frame copies the anchored position of GameObjectToAttachTo onto this window, so it follows
 * that element.
 */
using UnityEngine;

public class BuildingDescriptionWindow : MonoBehaviour
{
    public GameObject GameObjectToAttachTo;

    private RectTransform _rectTransform;
    private RectTransform _rectTransformOfObjectToAttachTo;

    void Awake()
    {
        _rectTransform = GetComponent<RectTransform>();
    }

    void Update()
    {
        if (GameObjectToAttachTo != null)
        {
            if (_rectTransformOfObjectToAttachTo == null)
            {
                // The target's RectTransform is looked up once and then reused.
                _rectTransformOfObjectToAttachTo = GameObjectToAttachTo.GetComponent<RectTransform>();
            }
            _rectTransform.anchoredPosition = new Vector2(_rectTransformOfObjectToAttachTo.anchoredPosition.x, _rectTransformOfObjectToAttachTo.anchoredPosition.y);
        }
    }
}
