/*
 * Turns the object each frame to match the main camera's rotation.
 */
using UnityEngine;

namespace Assets.Scripts
{
	public class Bilboard : MonoBehaviour
	{
		private void Update()
		{
			base.transform.rotation = Camera.main.transform.rotation;
		}
	}
}
