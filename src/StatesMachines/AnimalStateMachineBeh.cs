/*
 * When the animal's sub-state machine is entered, it asks the assigned Animal to randomise its
 * behaviour, unless the animal is walking or none is set.
 */
using UnityEngine;
using Assets.Scripts.AI;

public class AnimalStateMachineBeh : StateMachineBehaviour {
    public int IdlesCount = 0;

    public Assets.Scripts.AI.Animal Animal { get; set; }

    public override void OnStateMachineEnter(Animator animator, int stateMachinePathHash) {
        if(Animal == null) {
            return;
        }
		// Switch serach state to idle if not walking.
		if(!Animal.IsWalking) {
			Animal.RandomizeBehaviour();
		}
	}
}
