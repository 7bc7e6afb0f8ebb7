/*
 * Stores a request to hide the loading screen in a flag; the next Update clears the flag before
 * calling HideLoading, so each request hides it once.
 */
using UnityEngine;

namespace Assets.Scripts.Models
{
	public class UnityThreadAdapter : MonoBehaviour
	{
		private bool _hideLoading;

		private bool _hideGenerating;

		public void HideSaving()
		{
			_hideLoading = true;
		}

		public void HideGenerating()
		{
			_hideLoading = true;
		}

		private void Update()
		{
			if (_hideLoading)
			{
				_hideLoading = false;
				UnitySingleton<UiManager>.Instance.HideLoading();
			}
			if (_hideGenerating)
			{
				_hideGenerating = false;
				UnitySingleton<UiManager>.Instance.HideLoading();
			}
		}
	}
}
