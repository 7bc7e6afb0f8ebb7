/*
 * Moves an object from its position on the first animation frame toward TargetPosition. It can
 * work in world space or in RectTransform anchored space, and can animate either axis alone. The
 * start point is captured lazily, so it reflects wherever the object is when the animation first
 * ticks.
 */
using System;
using UnityEngine;

public class PositionAnimation : AnimationComponent
{
	public Vector2 TargetPosition;
	public bool UseWorldPosition;
	bool AnimateX, AnimateY;
	private RectTransform _rectTransform;
	private Vector2 _startingPosition;
	private bool _startingPositionSet;

	public static PositionAnimation AddPositionAnimation(GameObject gameObject, Vector2 targetPosition, float duration, Action onEnd = null, AnimationType type = AnimationType.Linear, bool useWorldPosition = false, bool animateX = true, bool animateY = true)
	{
		PositionAnimation positionAnimation = gameObject.AddComponent<PositionAnimation>();
		positionAnimation.TargetPosition = targetPosition;
		positionAnimation.OnAnimation = positionAnimation.OnPositionAnimation;
		positionAnimation.Duration = duration;
		positionAnimation.OnEnd = onEnd;
		positionAnimation.Type = type;
		positionAnimation.UseWorldPosition = useWorldPosition;
		positionAnimation.AnimateX = animateX;
		positionAnimation.AnimateY = animateY;
		return positionAnimation;
	}

	void OnPositionAnimation(float t)
	{
		if (!_startingPositionSet)
		{
			_startingPositionSet = true;
			_rectTransform = GetComponent<RectTransform>();
			// Only x and y are kept. When the world-space result is written back as a Vector2, z
			// becomes 0.
			_startingPosition = UseWorldPosition ? (Vector2)transform.position : _rectTransform.anchoredPosition;
		}

		// The current position is read on every frame, so an axis that is not animated keeps
		// whatever value it has now.
		Vector2 position = UseWorldPosition ? (Vector2)transform.position : _rectTransform.anchoredPosition;

		if (AnimateX && AnimateY)
		{
			position = Vector2.Lerp(_startingPosition, TargetPosition, t);
		}
		else
		{
			// For example, with start (0,0), target (100,50), only X animated and t = 0.5, the
			// result is x = 50 and y left unchanged.
			if (AnimateX)
			{
				position.x = Mathf.Lerp(_startingPosition.x, TargetPosition.x, t);
			}

			if (AnimateY)
			{
				position.y = Mathf.Lerp(_startingPosition.y, TargetPosition.y, t);
			}
		}

		if(UseWorldPosition)
		{
			transform.position = position;
		}
		else
		{
			_rectTransform.anchoredPosition = position;
		}
	}
} 
