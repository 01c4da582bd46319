using System;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A test on the example's scene. The game keeps pools and lists in statics, so tests run one at
/// a time, and each round is left with CleanupWorld(true), as the game does, before Engine.Reset.
/// </summary>
public abstract class SceneTest : IDisposable
{
	protected const float FRAME = 1 / 30f;
	protected readonly ExampleScene scene;
	protected readonly GameState game;
	protected readonly WorldSpawnManager sm;

	protected SceneTest()
	{
		Engine.Reset();
		WorldSpawnManager.powerupScale = 1;
		Powerup_RandomSpawner.lastTimeUsedRegionWarp = 0;
		UICamera.disableInput = false;
		UICamera.inputHasFocus = false;
		UICamera.selectedObject = null;
		// RTSInput keeps its profile and alt axes in statics.
		RTSInput.altHorizAxis = RTSInput.altVertAxis = null;
		RTSInput.SetControllerProfile("None", false);
		scene = ExampleScene.Build();
		game = scene.game;
		sm = scene.spawnManager;
	}

	public void Dispose()
	{
		if (scene.Chunks() != null)
			sm.CleanupWorld(true);
		Engine.Reset();
	}

	protected Player player
	{
		get { return game.mPlayer; }
	}

	protected static void Step(int frames = 1)
	{
		for (int i = 0; i < frames; ++i)
			Engine.Step(FRAME);
	}

	/// <summary>Moves the player on by whole grid cells, a frame each.</summary>
	protected void Cross(int cells)
	{
		for (int i = 0; i < cells; ++i)
		{
			player.transform.position += new Vector3(sm.GridSize(), 0, 0);
			Step();
		}
	}

	/// <summary>Active buildings placed in chunks.</summary>
	protected SpawnObjectScriptBase[] Placed()
	{
		return scene.Chunks().SelectMany(c => c.activeBuildings.mPool).Where(b => b && !b.recycled).ToArray();
	}

	/// <summary>Places a pickup spawner from its bucket, which picks its pickup there.</summary>
	protected Powerup_RandomSpawner Spawner(float x, float z = 0)
	{
		return (Powerup_RandomSpawner)sm.GetBuildingFromBucket(ExampleScene.SPAWNER, new Vector3(x, 0, z), Quaternion.identity);
	}
}
