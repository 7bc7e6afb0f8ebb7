// Written for the port: runs work on the main thread. Invoke may be called from any thread (saving,
// loading, terrain generation); the actions run in order in the dispatcher's next Update. The
// dispatcher lives across scenes so that coroutines started on it (scene changes, saves) go on.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UnityDispatcher : MonoBehaviour
{
    private static readonly Queue<Action> _actions = new Queue<Action>();

    public static UnityDispatcher Instance { get; private set; }

    public static void Invoke(Action action)
    {
        lock (_actions)
        {
            _actions.Enqueue(action);
        }
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void Update()
    {
        while (true)
        {
            Action action;
            lock (_actions)
            {
                if (_actions.Count == 0)
                {
                    return;
                }
                action = _actions.Dequeue();
            }
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
