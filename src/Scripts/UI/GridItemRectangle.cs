/*
 * A static factory for a bordered icon tile. The prefab is loaded once into a static cache, and
 * each call clones it under the parent and sets the icon. The Resource overload forwards the
 * resource's sprite.
 */
using UnityEngine;
using UnityEngine.UI;

public class GridItemRectangle : MonoBehaviour
{
  #region Fields

  private static GridItemRectangle _prefabRectangleWithBorder;

  #endregion

  #region Initialization

  public static GridItemRectangle Instantiate(Transform parent, Resource resource)
  {
    return Instantiate(parent, resource.Sprite);
  }

  public static GridItemRectangle Instantiate(Transform parent, Sprite sprite)
  {
    if (_prefabRectangleWithBorder == null)
      _prefabRectangleWithBorder = Resources.Load<GridItemRectangle>("HUD/GridItemRectangle");

    GridItemRectangle item = Instantiate(_prefabRectangleWithBorder);
    item.transform.SetParent(parent, false);

    // A null sprite keeps the prefab's default icon.
    if (sprite != null)
      item.Icon.sprite = sprite;

    return item;
  }

  #endregion

  #region HUD Objects

  [Header("HUD Objects")]
  public Image Icon;
}
  #endregion
