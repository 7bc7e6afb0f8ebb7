/*
 * Mouse-following text tooltip created through Add under the UI canvas, and destroyed as soon as
 * the cancel input is seen.
 */
using UnityEngine;
using UnityEngine.UI;

public class Tooltip : MonoBehaviour
{
    public string Text;
    public Text TextComponent;
    public Transform Container;
    public CanvasGroup CanvasGroup;

    private Vector3 lastPosition;
    
    /// <summary>
    /// Add starts the tooltip transparent. The first pass moves it to the cursor; on the next pass
    /// Container still sits at lastPosition, so alpha becomes 1 and no frame is drawn at the spawn
    /// point.
    /// </summary>
    public void LateUpdate()
    {
        // Cheap trick
        if (Container.transform.position == lastPosition) CanvasGroup.alpha = 1;
        
        if (InputExtension.IsCancel) 
            Destroy(gameObject);
        
        Vector2 res;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(GameManager.UIModelView.Canvas.transform as RectTransform, Input.mousePosition, null, out res);
        // Placed 10 canvas units to the right of the cursor.
        lastPosition = GameManager.UIModelView.Canvas.transform.TransformPoint(res + Vector2.right * 10);
        Container.transform.position = lastPosition;
    }

    static Tooltip _prefab = null;
    
    public static Tooltip Add(GameObject obj, string text)
    {
        // The prefab is loaded from Resources once and cached for later tooltips.
        if (_prefab == null)
            _prefab = Resources.Load<Tooltip>("HUD/Tooltip");

        Vector2 res;
        var canvasRect = GameManager.UIModelView.Canvas.GetComponent<RectTransform>();
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, Input.mousePosition, null, out res);
        var tt = Instantiate(_prefab, res, Quaternion.identity, GameManager.UIModelView.Canvas.transform); 
        tt.TextComponent.text = text;
        tt.CanvasGroup.alpha = 0;
        return tt;
    }
}
