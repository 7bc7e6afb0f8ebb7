/*
 * Runs queued enumerators one at a time: Update takes the front entry only while nothing is
 * running, and Execute holds Executing true until that coroutine ends. The list exists only once
 * Start has run.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CoroutinesExecutor : MonoBehaviour
{
	public List<IEnumerator> Coroutines { get; private set; }

	public bool Executing { get; private set; }

	public bool HasCoroutines
	{
		get
		{
			return Coroutines.Count > 0;
		}
	}

	void Start()
	{
		Coroutines = new List<IEnumerator>();
	}

	private void Update()
	{
		if (!Executing && HasCoroutines)
		{
			var coroutine = Coroutines[0];
			Coroutines.RemoveAt(0);
			StartCoroutine(Execute(coroutine));
		}
	}

	private IEnumerator Execute(IEnumerator coroutine)
	{
		Executing = true;
		yield return StartCoroutine(coroutine);
		Executing = false;
	}
}
