/*
 * Switches effects between two quality levels: level 0 hides the rain fog, splash and fog particle
 * objects and uses legacy clouds without sun rays, level 1 reverses all four, and other levels
 * change nothing.
 */
using Tenkoku.Core;
using UnityEngine;

public class TenkokuSettings : MonoBehaviour
{
	public TenkokuModule Module;

	public ParticleSystem FxRainFog;

	public ParticleSystem FxRainSplash;

	public ParticleSystem FxFog;

	private void Start()
	{
	}

	public void SetLevel(int level)
	{
		switch (level)
		{
		case 0:
			FxRainFog.gameObject.SetActive(value: false);
			FxRainSplash.gameObject.SetActive(value: false);
			FxFog.gameObject.SetActive(value: false);
			Module.useLegacyClouds = true;
			Module.useSunRays = false;
			break;
		case 1:
			FxRainFog.gameObject.SetActive(value: true);
			FxRainSplash.gameObject.SetActive(value: true);
			FxFog.gameObject.SetActive(value: true);
			Module.useLegacyClouds = false;
			Module.useSunRays = true;
			break;
		}
	}
}
