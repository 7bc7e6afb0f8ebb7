using System;
using UnityEngine;

namespace Assets.Scripts
{
	/// <summary>
	/// Attaches a range constraint to a float or int field
	/// </summary>
	[Serializable]
	public class MinMaxSliderAttribute : PropertyAttribute
	{

		/// <summary>
		/// The maximum allowed value.
		/// </summary>
		public readonly float max;

		/// <summary>
		/// The minimum allowed value.
		/// </summary>
		public readonly float min;

		/// <summary>
		/// The bounds are stored as given. Nothing here checks that min is no greater than max.
		/// </summary>
		public MinMaxSliderAttribute(float min, float max)
		{
			this.min = min;
			this.max = max;
		}

	}
}
