/*
 * Runs an Action once after a delay measured in scaled Time.time. Unlike AnimationComponent, it is
 * paused when timeScale is 0.
 */
using System;
using UnityEngine;

public class DelayComponent : MonoBehaviour
{
	public float Delay;
	public Action Action;
	private float _startTime;

	private void Start() {
		_startTime = Time.time;
	}
	private void Update() {
		// Fires on the first frame strictly more than Delay seconds after Start. The component is
		// destroyed before Action runs.
		if(Time.time - _startTime > Delay) {
			Destroy(this);
			Action();
		}
	}
	public static void AddDelayComponent(GameObject gameObject, float delay, Action action) {
		DelayComponent calculationFlagReset = gameObject.AddComponent<DelayComponent>();
		calculationFlagReset.Delay = delay;
		calculationFlagReset.Action = action;
	}
}
