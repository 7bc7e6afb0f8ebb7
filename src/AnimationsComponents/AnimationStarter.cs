/*
 * Fires the animator's "Start" trigger once each time Show turns from false to true.
 */
using UnityEngine;

public class AnimationStarter : MonoBehaviour {
    public Animator Animator;
    public bool Show;

    private bool lastVal;

    private void Start() {
        // Seeding lastVal means a Show that is already true at start does not fire.
        lastVal = Show;
    }

    private void Update() {
        if(lastVal != Show && Show) {
            Animator.SetTrigger("Start");
        }

        lastVal = Show;
    }
}
