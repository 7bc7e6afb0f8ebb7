/*
 * Sizes a tutorial pointer and can fire the nearest button or toggle on its behalf. On start, it
 * shrinks every corner graphic so that the first corner's shorter side comes out at about 100
 * units. The click helpers search the pointer object first, then its children, then its parents,
 * and act only on the first match they find.
 */
using UnityEngine;
using UnityEngine.UI;

public class PointerHandler : MonoBehaviour
{

    /// <summary>
    /// Corner graphics to rescale. Only the first entry's rect is measured, so the list must hold
    /// at least one element.
    /// </summary>
    public RectTransform[] Corners;

    #region Monobehaviour
    public void Start()
    {
        FitPointer();
    }
    #endregion Monobehaviour

    #region Functions
    /// <summary>
    /// Invokes onClick on the first Button found on this object, in its children or in its parents,
    /// in that order. If none exists, nothing happens.
    /// </summary>
    public void ClickOnButton()
    {
        Button button = GetComponent<Button>();
        if (button != null)
        {
            button.onClick.Invoke();
            return;
        }
        Button buttonChild = GetComponentInChildren<Button>();
        if (buttonChild != null)
        {
            buttonChild.onClick.Invoke();
            return;
        }
        Button buttonParent = GetComponentInParent<Button>();
        if (buttonParent != null)
        {
            buttonParent.onClick.Invoke();
            return;
        }
    }
    /// <summary>
    /// Turns on the first Toggle found on this object, its children or its parents. The search
    /// order matches ClickOnButton.
    /// </summary>
    public void ClickOnToggle()
    {
        Toggle toggle = GetComponent<Toggle>();
        if (toggle != null)
        {
            toggle.isOn = true;
            return;
        }

        Toggle toggleChild = GetComponentInChildren<Toggle>();
        if (toggleChild != null)
        {
            toggleChild.isOn = true;
            return;
        }

        Toggle toggleParent = GetComponentInParent<Toggle>();
        if (toggleParent != null)
        {
            toggleParent.isOn = true;
            return;
        }
    }

    /// <summary>
    /// Scales down, never up. For example, a 200×150 corner gives 150, so the factor is 100 / 150 ≈
    /// 0.667 for every corner. A 90×80 corner leaves all scales untouched.
    /// </summary>
    public void FitPointer()
    {
        float smallestSize = Mathf.Min(Corners[0].rect.width, Corners[0].rect.height);

        const int targetSize = 100;
        if (smallestSize > targetSize)
        {
            foreach (var corner in Corners)
            {
                var factor = targetSize / smallestSize;
                corner.transform.localScale = new Vector3(factor, factor, factor);
            }
        }
    }
    #endregion Functions
}
