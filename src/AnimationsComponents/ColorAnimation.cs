/*
 * Tweens an Image's colour from its current colour to DestinationColor. The Image and its starting
 * colour are read on the first frame, not when the component is added, so a change made in between
 * becomes the start colour. The object must have an Image component.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ColorAnimation : AnimationComponent {

	public Color DestinationColor;

	private Image _image;

	private Color _originalColor;

	public static ColorAnimation AddColorAnimation(GameObject gameObject, Color destinationColor, float duration = 0.2f, Action onEnd = null, AnimationType type = AnimationType.Linear) {
		ColorAnimation colorAnimation = gameObject.AddComponent<ColorAnimation>();
		colorAnimation.DestinationColor = destinationColor;
		colorAnimation.OnAnimation = colorAnimation.OnColorAnimation;
		colorAnimation.Duration = duration;
		colorAnimation.OnEnd = onEnd;
		colorAnimation.Type = type;

		return colorAnimation;
	}

	private void OnColorAnimation(float t) {
		if(_image == null) {
			_image = GetComponent<Image>();
			_originalColor = _image.color;
		}
		_image.color = Color.Lerp(_originalColor, DestinationColor, t);
	}
}
