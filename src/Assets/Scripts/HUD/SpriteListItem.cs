/*
 * Shows a machine's icon as a button: the factory loads the prefab once, sets the sprite and
 * stores the machine and callback, and Click passes the machine to the callback. With a null
 * callback the row removes its ButtonSounds component.
 */
using UnityEngine;
using UnityEngine.UI;

public class SpriteListItem : MonoBehaviour
{
	[Header("HUD Objects")]
	public Image Icon;

	Machine _machine;
	System.Action<Machine> _onClick;
	private static SpriteListItem _prefab;

	public void SetData(System.Action<Machine> onClick, Machine machine)
	{
		this._machine = machine;
		_onClick = onClick;

		if (onClick == null)
		{
			Destroy(GetComponent<ButtonSounds>());
		}
	}

	public static SpriteListItem Instantiate(Transform parent, Sprite image, Machine machine, System.Action<Machine> onClick)
	{
		if (_prefab == null)
		{
			_prefab = Resources.Load<SpriteListItem>("HUD/SpriteListItem");
		}

		SpriteListItem list = Instantiate(_prefab);
		list.transform.SetParent(parent, false);
		list.Icon.sprite = image;

		list.SetData(onClick, machine);
		return list;
	}

	public void Click()
	{
		if (_onClick != null)
		{
			_onClick(_machine);
		}
	}
}
