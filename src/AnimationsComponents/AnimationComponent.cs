/*
 * A small tweening system built on one component per running animation. A factory adds the
 * component and sets its callbacks, Duration and easing Type. Start turns Type into a curve, and
 * Update then feeds the curve's value for elapsed/Duration to OnAnimation on every frame. When the
 * time runs out, the component removes itself and calls OnEnd. The subclasses in this folder reuse
 * the same loop and only supply their own OnAnimation.
 */
using System;
using UnityEngine;

public class AnimationComponent : MonoBehaviour {

	public AnimationType Type;
	public System.Action<float> OnAnimation;
	public System.Action OnEnd;
	public float Duration = 0.5f;

	private float _time;
	/// <summary>
	/// Built in Start, not in the factory. The factory sets Type right after AddComponent, and
	/// Start runs before the first Update, so the chosen Type is already in place.
	/// </summary>
	private AnimationCurve _animationCurve;

	[Serializable]
	public enum AnimationType { Linear, EaseIn, EaseOut, EaseInOut, EaseCenter }

	void Start() {
		_animationCurve = GenerateAnimaitonCurve(Type);
	}

	/// <summary>
	/// With a Duration of zero, the first frame goes straight to the end branch, so OnAnimation is
	/// never called and only OnEnd runs.
	/// </summary>
	void Update() {
		if(_time >= Duration) {
			// The component is removed before OnEnd runs, so this animation does no further
			// frames.
			DestroyImmediate(this);
			if(OnEnd != null) OnEnd();

		} else {
			// Unscaled time keeps animations running while Time.timeScale is 0. For example, with
			// Duration 0.5, the curve is sampled at 0.5 after 0.25 s.
			_time += Time.unscaledDeltaTime;
			float value = _animationCurve.Evaluate(_time / Duration);
			OnAnimation(value);
		}
	}

	public static AnimationComponent AddAnimation(GameObject gameObject, Action<float> onAnimation, float duration, Action onEnd = null, AnimationType type = AnimationType.Linear) {
		AnimationComponent animationComponent = gameObject.AddComponent<AnimationComponent>();
		animationComponent.OnAnimation = onAnimation;
		animationComponent.Duration = duration;
		animationComponent.OnEnd = onEnd;
		animationComponent.Type = type;

		return animationComponent;
	}

	public static void RemoveAnimation(GameObject gameObject) {
		// GetComponents also returns the subclasses, so alpha, colour, position and pop animations
		// are removed too. OnEnd is not called for them.
		AnimationComponent[] animationComponents = gameObject.GetComponents<AnimationComponent>();

		foreach(AnimationComponent component in animationComponents) {
			DestroyImmediate(component);
		}
	}

	/// <summary>
	/// Keyframe arguments are time, value, in tangent and out tangent. EaseIn starts flat and ends
	/// with slope 2, EaseOut does the reverse, and EaseCenter flattens at 0.5.
	/// </summary>
	private AnimationCurve GenerateAnimaitonCurve(AnimationType type) {
		float min = 0, max = 1;

		AnimationCurve curve = AnimationCurve.Linear(0f, 0f, max, 1f);

		switch(type) {
			case AnimationType.Linear:
				break;
			case AnimationType.EaseIn:
				curve = new AnimationCurve();
				curve.AddKey(new Keyframe(0, 0, 0f, 0));
				curve.AddKey(new Keyframe(max, 1, 2, 0f));
				break;
			case AnimationType.EaseOut:
				curve = new AnimationCurve();
				curve.AddKey(new Keyframe(0, 0, 0f, 2));
				curve.AddKey(new Keyframe(max, 1, 0f, 0f));
				break;
			case AnimationType.EaseInOut:
				curve = AnimationCurve.EaseInOut(min, 0, max, 1);
				break;
			case AnimationType.EaseCenter:
				curve = new AnimationCurve();
				curve.AddKey(new Keyframe(0, 0, 0f, 0.5f));
				curve.AddKey(new Keyframe(max / 2, 0.5f, 0f, 0));
				curve.AddKey(new Keyframe(max, 1f, 0.5f, 0));
				break;
		}

		return curve;
	}
}
