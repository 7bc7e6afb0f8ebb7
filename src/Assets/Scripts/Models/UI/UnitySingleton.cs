/*
 * Lazily finds or creates one component of type T, keeping root objects across scene loads.
 * Initialize calls Init only on an already existing instance, then touches Instance to create one
 * if needed.
 */
using UnityEngine;

public class UnitySingleton<T> : MonoBehaviour where T : MonoBehaviour
{
	private static T _instance;

	public static T Instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = FindObjectOfType(typeof(T)) as T;
				if (_instance == null)
				{
					GameObject gameObject = new GameObject(typeof(T).Name);
					_instance = gameObject.AddComponent<T>();
				}
				if (_instance.transform.parent == null)
				{
					Object.DontDestroyOnLoad(_instance);
				}
			}
			return _instance;
		}
	}

	public virtual void Init()
	{
	}

	public static void Initialize()
	{
		if (_instance != null)
		{
			(_instance as UnitySingleton<T>).Init();
		}
		T instance = Instance;
	}
}
