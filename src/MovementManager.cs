/*
 * Keeps a static list of transforms with fixed velocities. Each UpdateAll moves only those the
 * spawn manager judges relevant to the player within 100 units and counts the rest in
 * WorldSpawnManager.irrelevantMovingObjs. Registrations last until Cleanup.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>Moves the registered moving objects, only those that matter to the player.</summary>
public static class MovementManager
{
	private class MovingObject
	{
		public Transform transform;
		public Vector3 velocity;
	}

	private const float RELEVANCE_RADIUS = 100.0f;
	private static List<MovingObject> mMovingObjects = new List<MovingObject>();

	public static void Register(Transform t, Vector3 velocity)
	{
		MovingObject moving = new MovingObject();
		moving.transform = t;
		moving.velocity = velocity;
		mMovingObjects.Add(moving);
	}

	public static void UpdateAll()
	{
		WorldSpawnManager sm = GameState.Instance().spawnManager;
		// The counter is reset on each call, so it counts only this pass.
		WorldSpawnManager.irrelevantMovingObjs = 0;
		for (int i = 0; i < mMovingObjects.Count; ++i)
		{
			MovingObject moving = mMovingObjects[i];
			if (sm.ObjectIsRelevantToPlayer(moving.transform.position, RELEVANCE_RADIUS))
				moving.transform.position += moving.velocity * Time.deltaTime;
			else
				WorldSpawnManager.irrelevantMovingObjs++;
		}
	}

	public static void Cleanup()
	{
		mMovingObjects.Clear();
	}
}
