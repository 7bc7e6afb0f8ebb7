/*
 * Fades a GameObject's CanvasGroup alpha using the AnimationComponent loop. The factory finds or
 * adds the CanvasGroup and can force a starting alpha. It records the alpha it starts from, wires
 * its own per-frame and end handlers, and activates the object so Update can run. The end handler
 * sets the exact target alpha, can deactivate the object, and then calls the caller's callback.
 */
using System;
using UnityEngine;

public class CanvasGroupAlphaAnimation : AnimationComponent {

	private bool _setGameObjectInactiveOnEnd;

	private float _startingAlpha;

	private float _targetAlpha;

	private GameObject _gameObject;

	private CanvasGroup _canvasGroup;

	private Action _onAlphaAnimationEnd;

	public static CanvasGroupAlphaAnimation AddAlphaAnimation(GameObject targetGameObject, bool show = true, Action onEnd = null, bool playSounds = true) {
		// show=true fades 0→1 linearly over 0.3 s and leaves the object active. show=false fades
		// 1→0 with EaseOut and then deactivates the object.
		CanvasGroupAlphaAnimation canvasGroupAlphaAnimation = AddAlphaAnimation(targetGameObject, show ? 1 : 0, !show, show ? AnimationType.Linear : AnimationType.EaseOut, 0.3f, show ? 0 : 1, onEnd);

		return canvasGroupAlphaAnimation;
	}

	public static CanvasGroupAlphaAnimation AddAlphaAnimation(GameObject targetGameObject, float targetAlpha, bool setGameObjectInactiveOnEnd, AnimationType type, float duration, float? startingAlpha = null, Action onEnd = null) {
		CanvasGroupAlphaAnimation canvasGroupAlphaAnimation = targetGameObject.AddComponent<CanvasGroupAlphaAnimation>();
		canvasGroupAlphaAnimation._gameObject = targetGameObject;
		canvasGroupAlphaAnimation._targetAlpha = targetAlpha;
		canvasGroupAlphaAnimation._setGameObjectInactiveOnEnd = setGameObjectInactiveOnEnd;
		canvasGroupAlphaAnimation.Type = type;
		canvasGroupAlphaAnimation._canvasGroup = GetOrCreateCanvasGroup(targetGameObject);

		if(startingAlpha.HasValue) {
			canvasGroupAlphaAnimation._canvasGroup.alpha = startingAlpha.Value;
		}
		// Read after the optional override, so it holds whichever alpha the fade really starts
		// from.
		canvasGroupAlphaAnimation._startingAlpha = canvasGroupAlphaAnimation._canvasGroup.alpha;
		canvasGroupAlphaAnimation.Duration = duration;
		canvasGroupAlphaAnimation._onAlphaAnimationEnd = onEnd;
		canvasGroupAlphaAnimation.OnAnimation = canvasGroupAlphaAnimation.OnAlphaAnimation;
		canvasGroupAlphaAnimation.OnEnd = canvasGroupAlphaAnimation.OnAlphaAnimationEnd;

		// Activated even for a fade-out. Otherwise an inactive object would never reach Update,
		// and the end handler would never deactivate it.
		targetGameObject.SetActive(true);

		return canvasGroupAlphaAnimation;
	}

	private void OnAlphaAnimation(float t) {
		// For example, fading 0→1 with a linear curve at t = 0.5 gives alpha 0.5.
		_canvasGroup.alpha = Mathf.Lerp(_startingAlpha, _targetAlpha, t);
	}

	private void OnAlphaAnimationEnd() {
		// The last frame's t can fall short of 1, so the end value is set explicitly here.
		_canvasGroup.alpha = _targetAlpha;
		if(_setGameObjectInactiveOnEnd) _gameObject.SetActive(false);

		if(_onAlphaAnimationEnd != null) _onAlphaAnimationEnd.Invoke();
	}

	private static CanvasGroup GetOrCreateCanvasGroup(GameObject gameObject) {
		CanvasGroup canvasGroup = gameObject.GetComponent<CanvasGroup>();
		if(canvasGroup == null) canvasGroup = gameObject.AddComponent<CanvasGroup>();

		return canvasGroup;
	}
}
