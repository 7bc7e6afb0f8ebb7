/*
 * Shows a training's name in a label while the pointer is over it. On exit it shows the days left,
 * rounded up: TimeInDays 10 and Time 7.2 give 3.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using I2.Loc;

public class TrainingItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Text TextHolder;
    public TrainingInfo training;

    public bool IsHover { get; private set; }

    public void OnPointerEnter(PointerEventData eventData)
    {
       TextHolder.text = training.LocalizedName;
        IsHover = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        var dif = Mathf.CeilToInt(training.TimeInDays - training.Time);

        TextHolder.text = string.Format(LocalizationManager.GetTermTranslation("GrowthLeft"), dif);
        IsHover = false;
    }
}
