/*
 * Spawns an ExternalBird that heads for a random point inside a field. The bird starts from a
 * position 50 units away at flight height, and the field becomes its parent and its task area.
 */
using System;
using UnityEngine;
using Assets.Scripts;

public class FieldBird {

	public static ExternalBird Spawn(Field field, bool taskBird = false) {
		Vector3 fieldPosition = GetRandomFieldPosition(field);

		// Set spawn position.
		Vector3 birdPosition = ExternalAnimal.GetRandomDistancedPosition(fieldPosition, 50);
		birdPosition.y = TerrainGenerator.SampleHeight(birdPosition) + ExternalBird.FLIGHT_HEIGHT;

		return ExternalBird.Spawn(field.gameObject, birdPosition, fieldPosition, field, taskBird);
	}

	private static Vector3 GetRandomFieldPosition(Field field, float padding = 0.2f) {
		Vector3 range = field.Bounds.size.XZVector() * padding;
		// range is the field's x/z size times padding. For example, with size x = 10 and padding
		// 0.2, range is 2 and x falls between min+2 and min+10.
		Vector3 fieldPosition = field.Bounds.min + new Vector3(UnityEngine.Random.value * (field.Bounds.size.x - range.x), 0, UnityEngine.Random.value * (field.Bounds.size.z - range.z)) + range;
		// The landing point sits 0.5 units above the sampled terrain.
		fieldPosition.y = TerrainGenerator.SampleHeight(fieldPosition) + 0.5f;
		return fieldPosition;
	}
}
