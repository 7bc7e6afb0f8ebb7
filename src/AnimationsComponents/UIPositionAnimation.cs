/*
 * Tweens a given RectTransform's anchoredPosition toward TargetPosition, either on both axes or on
 * one. The RectTransform is passed in explicitly rather than looked up. The start point is
 * captured on the first frame through the nullable field.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class UIPositionAnimation: AnimationComponent
{
	public  RectTransform RectTransform;
	public Vector2 TargetPosition;
	bool AnimateX, AnimateY;
	private Vector2? _startingPosition;

	public static UIPositionAnimation AddPositionAnimation(RectTransform rectTransform, Vector2 targetPosition, float duration, Action onEnd = null, AnimationType type = AnimationType.Linear, bool animateX = true, bool animateY = true)
	{
		UIPositionAnimation positionAnimation = rectTransform.gameObject.AddComponent<UIPositionAnimation>();
		positionAnimation.RectTransform = rectTransform;
		positionAnimation.TargetPosition = targetPosition;
		positionAnimation.OnAnimation = positionAnimation.OnPositionAnimation;
		positionAnimation.Duration = duration;
		positionAnimation.OnEnd = onEnd;
		positionAnimation.Type = type;
		positionAnimation.AnimateX = animateX;
		positionAnimation.AnimateY = animateY;
		return positionAnimation;
	}

	void OnPositionAnimation(float t)
	{
		if (_startingPosition == null)
		{
			_startingPosition = RectTransform.anchoredPosition;
		}

		// Reading the current position keeps an axis that is not animated at its present value.
		Vector2 position = RectTransform.anchoredPosition;

		if (AnimateX && AnimateY)
		{
			position = Vector2.Lerp(_startingPosition.Value, TargetPosition, t);
		}
		else
		{
			// For example, with start (10,0), target (30,40), only Y animated and t = 0.25, y
			// becomes 10 and x stays as it is.
			if (AnimateX)
			{
				position.x = Mathf.Lerp(_startingPosition.Value.x, TargetPosition.x, t);
			}

			if (AnimateY)
			{
				position.y = Mathf.Lerp(_startingPosition.Value.y, TargetPosition.y, t);
			}
		}

        RectTransform.anchoredPosition = position;
	}
} 
