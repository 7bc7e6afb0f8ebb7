/*
 * Applies the graphics settings held in its fields to the scene's water and the main camera, once
 * in Awake and again whenever Refresh is called.
 */
using System;
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using UnityStandardAssets.Water;

namespace Assets.Scripts.Models
{
	public class QualityManager : UnitySingleton<QualityManager>
	{
		public AntialiasingMode Antialiasing;

		public bool SSAO;

		[Range(0, 6)]
		public int QualityLevel;

		public bool PostProcessing;

		public bool Smoke;

		public WaterMode WaterMode = WaterMode.None;

		public void Refresh()
		{
			var waters = FindObjectsOfType<Water>();
			foreach (var water in waters)
			{
				// With WaterMode.None, every Water object found is destroyed, so choosing another
				// mode later cannot bring them back in this scene.
				if (WaterMode == WaterMode.None)
				{
					Destroy(water.gameObject);
				}
				else
				{
					water.waterMode = WaterMode;
				}
			}

			var aa = Camera.main.gameObject.GetComponent<Antialiasing>();
			if (Antialiasing == AntialiasingMode.None)
			{
				aa.enabled = false;
			}
			else
			{
				aa.enabled = true;
				aa.mode = Antialiasing;
			}

			var ao = Camera.main.gameObject.GetComponent<ScreenSpaceAmbientOcclusion>();
			ao.enabled = SSAO;

			// QualityLevel indexes the project's quality levels; passing true applies the
			// expensive changes as well.
			QualitySettings.SetQualityLevel(QualityLevel, true);
		}

		public void Awake()
		{
			Refresh();
		}
	}
}
