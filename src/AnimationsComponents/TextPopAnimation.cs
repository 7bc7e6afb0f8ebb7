/*
 * Makes a UI element "pop": it starts at PopSize times its resting scale and shrinks back to the
 * resting scale. The resting scale and start scale are fixed on the first frame.
 */
using System;
using UnityEngine;

public class TextPopAnimation : AnimationComponent
{

	public float PopSize;

	private RectTransform _rectTransform;

	private Vector3? _originalScale;

	private Vector3 _startingScale;

	public static TextPopAnimation AddTextPopAnimation(GameObject gameObject, float startSize = 1, float popSize = 1.3f, float duration = 0.2f, Action onEnd = null, AnimationType type = AnimationType.Linear)
	{
		TextPopAnimation textPopAnimation = gameObject.AddComponent<TextPopAnimation>();
		textPopAnimation.PopSize = popSize;
		textPopAnimation.OnAnimation = textPopAnimation.OnTextPopAnimation;
		textPopAnimation.Duration = duration;
		textPopAnimation.OnEnd = onEnd;
		textPopAnimation.Type = type;
		// Always set by the factory, with x and y equal to startSize and z equal to 0, so the null
		// fallback applies only when the component is added some other way.
		textPopAnimation._originalScale = (Vector3)(Vector2.one * startSize);
		return textPopAnimation;
	}

	void OnTextPopAnimation(float t)
	{
		if (_rectTransform == null)
		{
			_rectTransform = GetComponent<RectTransform>();

			if(_originalScale == null) _originalScale = _rectTransform.localScale;


			// For example, with startSize 1 and popSize 1.3, the scale runs from 1.3 down to 1 as
			// t goes 0→1.
			_startingScale = PopSize * _originalScale.Value;

		}

		_rectTransform.localScale = Vector3.Lerp(_startingScale, _originalScale.Value, t);
	}
} 
