/*
 * Links Animator state callbacks to a listener and builds lookup tables from enum values to
 * Animator state hashes. Each state enter or exit passes the state's full path hash to the
 * listener, if one is set. That hash can be translated back with the dictionary from
 * GenerateStatesHashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class StateMachine : StateMachineBehaviour {

	private Listener _listener;

	public void SetListener(Listener listener) {
		_listener = listener;
	}

	public static Dictionary<int, T> GenerateStatesHashes<T>() {
		Dictionary<int, T> dict = new Dictionary<int, T>();
		var values = Enum.GetValues(typeof(T)).Cast<T>();
		foreach(var state in values) {
			// An underscore becomes a path separator, so Flying_Flying maps to "Base
			// Layer.Flying.Flying". T must be an enum, and two names that produce the same hash
			// make Add throw.
			string path = "Base Layer." + state.ToString().Replace('_', '.');
			dict.Add(Animator.StringToHash(path), state);
		}

		return dict;
	}

	public override void OnStateEnter(Animator animator, AnimatorStateInfo animatorStateInfo, int layerIndex) {
		if(_listener != null) {
			_listener.OnStateEnter(animatorStateInfo.fullPathHash);
		}
	}

	public override void OnStateExit(Animator animator, AnimatorStateInfo animatorStateInfo, int layerIndex) {
		if(_listener != null) {
			_listener.OnStateExit(animatorStateInfo.fullPathHash);
		}
	}

	public interface Listener {
		void OnStateEnter(int stateHash);
		void OnStateExit(int stateHash);
	}
}
