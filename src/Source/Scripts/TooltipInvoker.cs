/*
 * Shows a localized tooltip once the pointer has rested on this object for Time seconds of
 * unscaled time. Leaving stops the pending coroutine and destroys any shown tooltip, so a tooltip
 * appears only if the pointer stays past the delay.
 */
using I2.Loc;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

public class TooltipInvoker : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	public string Text;

	public float Time = 1f;

	private Tooltip tooltip;

	public void Awake()
	{
		var eventTriggers = GetComponents<EventTrigger>();
		for (int i = 0; i < eventTriggers.Length; i++)
		{
			Destroy(eventTriggers[i]);
		}

		// An inspector value of exactly 1 becomes half a second; any other value is kept.
		if (Time == 1f)
			Time = 0.5f;
	}

	public void Start()
	{
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		StartCoroutine(ShowTooltip());
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		StopAllCoroutines();
		if (tooltip != null)
		{
			Destroy(tooltip.gameObject);
			tooltip = null;
		}
	}

	public void OnDestroy()
	{
		if (tooltip != null)
		{
			Destroy(tooltip.gameObject);
		}

		var eventTriggers = GetComponents<EventTrigger>();
		foreach (var eventTrigger in eventTriggers)
		{
			Destroy(eventTrigger);
		}
	}

	IEnumerator ShowTooltip()
	{
		yield return new WaitForSecondsRealtime(Time);
		var text = LocalizationManager.GetTermTranslation(Text);
		// Falls back to the raw Text when no translation is found; if both are empty no tooltip is
		// created.
		if (string.IsNullOrEmpty(text))
		{
			text = Text;
		}

		if (!string.IsNullOrEmpty(text))
		{
			tooltip = Tooltip.Add(gameObject, text);
		}
	}
}
