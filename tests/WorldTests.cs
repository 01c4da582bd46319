/*
 * Tests cloud streaming, sky score texts, spawn events, world queries and edit mode on the example
 * scene, each starting from the fresh scene that SceneTest builds. Each test drives the game only
 * by stepping frames and by moving the player, then reads pools, queues and chunks straight from
 * the spawn manager. Posted scores come back through the Parse score store under the current
 * world's ID.
 */
using System.Collections.Generic;
using System.Linq;
using Parse;
using UnityEngine;
using Xunit;

public class WorldTests : SceneTest
{
	[Fact]
	public void CloudsAreSpawnedAheadBlendedInAndRecycledWhenBehind()
	{
		scene.world.alwaysSpawnClouds = true;
		Queue<Cloud> active = scene.Field<Queue<Cloud>>("mActiveClouds");
		Step();
		// No cloud exists on the first frame; this waits for the first one, which the next line
		// expects once the player has gone 600 to 800.
		while (active.Count == 0)
			Step();

		Assert.InRange(player.Distance(), 600, 800);
		Cloud cloud = active.Peek();
		Assert.InRange(cloud.transform.position.x - player.transform.position.x, 15900, 16000);
		Assert.InRange(cloud.transform.position.y, 250, 1000);
		Assert.Same(game.sunPivot.mSunLight, cloud.GetComponent<PlaneShadow>().theLight);
		Renderer look = cloud.GetComponent<Renderer>();
		Assert.Equal(sm.mCloudBlendInMat.name, look.material.name);
		// The cloud gets its own copy of the blend-in material, so fading it leaves the shared one
		// as it is; after about a second of frames it is given the shared cloud material.
		Assert.NotSame(sm.mCloudBlendInMat, look.material);
		Step(31);
		Assert.Same(sm.mCloudMaterial, look.material);

		// A jump of 17000 leaves a cloud that spawned about 16000 ahead behind the player, so
		// within a few frames it must be disabled and dropped from the queue.
		player.transform.position += new Vector3(17000, 0, 0);
		int count = active.Count;
		Step(8);
		Assert.False(cloud.gameObject.activeSelf);
		Assert.DoesNotContain(cloud, active);
		Assert.Equal(count, active.Count);
	}

	[Fact]
	public void OnlyScoresOver5000BecomeSkyTextsClearedOnRestartAndExit()
	{
		game.currentMasterWorldInfo.worldID = "sky-scores";
		// A score of exactly 5000 must not become a text; only scores above it do, listed highest
		// first and placed at x equal to their distance.
		ParseScores.Post("sky-scores", new ParseScore { playerName = "Low", score = 5000, distance = 100 });
		ParseScores.Post("sky-scores", new ParseScore { playerName = "Top", score = 9000, distance = 8000 });
		ParseScores.Post("sky-scores", new ParseScore { playerName = "Mid", score = 5001, distance = 4000 });
		Step(2);

		Assert.Equal(new[] { "Top 9000", "Mid 5001" }, scene.SkyScores().Select(s => s.GetComponent<TextMesh>().text));
		Assert.Equal(new Vector3(8000, 1500, 0).ToString(), scene.SkyScores()[0].transform.position.ToString());

		FloatingScoreText first = scene.SkyScores()[0];
		// A restart destroys the texts at once, and the next frame makes them again from the same
		// scores.
		game.StartRound();
		Assert.Empty(scene.SkyScores());
		Assert.True(first == null);
		Step();
		Assert.Equal(2, scene.SkyScores().Count);

		sm.CleanupWorld(true);
		Assert.Empty(scene.SkyScores());
	}

	[Fact]
	public void ASpawnEventHangsItsObjectUnderTheSourceAndItGoesBackWithIt()
	{
		Step();
		int before = sm.GetSpawnCountForObjectDef("Beacon");

		Powerup_RandomSpawner spawner = Spawner(20000);
		SpawnObjectScriptBase beacon = spawner.GetComponentsInChildren<SpawnObjectScriptBase>().Single(s => s.classIdx == ExampleScene.BEACON);
		Assert.Equal(new Vector3(20000, -40, 0).ToString(), beacon.transform.position.ToString());
		Assert.Equal("Beacon", beacon.GE_SpawnID);
		Assert.Equal(before + 1, sm.GetSpawnCountForObjectDef("Beacon"));

		// Recycling the spawner with its children also returns the beacon: it is pooled,
		// unparented, disabled and no longer counted.
		sm.RecycleBuildingIntoBucket(spawner, ExampleScene.SPAWNER, true, false);
		Assert.True(sm.ObjectIsInPool(beacon));
		Assert.Null(beacon.transform.parent);
		Assert.False(beacon.gameObject.activeSelf);
		Assert.Equal(before, sm.GetSpawnCountForObjectDef("Beacon"));
	}

	[Fact]
	public void WorldQueriesFindDefinitionsCellsPoolsAndRelevance()
	{
		Step();
		SpawnObjectScriptBase tower = Placed().First(b => b.classIdx == ExampleScene.TOWER);
		Assert.Same(scene.world.ObjectDefinitions[ExampleScene.TOWER], sm.GetSpawnableDefFromObj(tower.gameObject));
		GameObject part = new GameObject("part");
		// With no definition on the object itself, the lookup reads its parent's name as a
		// definition index; a name of 9 finds none and gives null.
		part.transform.parent = new GameObject("1").transform;
		Assert.Same(scene.world.ObjectDefinitions[1], sm.GetSpawnableDefFromObj(part));
		part.transform.parent.name = "9";
		Assert.Null(sm.GetSpawnableDefFromObj(part));

		int gridX, gridY, chunk;
		Assert.True(sm.GetPositionGridPointAndChunk(new Vector3(12000, 0, -100), out gridX, out gridY, out chunk));
		Assert.Equal(new[] { 2, -1, 2, -1 }, new[] { gridX, gridY, scene.Chunks()[chunk].gridX, scene.Chunks()[chunk].gridY });
		// A point beyond the loaded chunks gives false and a chunk index of -1.
		Assert.False(sm.GetPositionGridPointAndChunk(new Vector3(40000, 0, 0), out gridX, out gridY, out chunk));
		Assert.Equal(-1, chunk);

		Assert.False(sm.ObjectIsInPool(tower));
		sm.RecycleBuildingIntoBucket(tower, tower.classIdx, true, false);
		Assert.True(sm.ObjectIsInPool(tower));

		sm.RegisterSpawnEventForObjectDef("probe");
		sm.RegisterSpawnEventForObjectDef("probe");
		sm.RegisterUnspawnEventForObjectDef("probe");
		// Two spawns less one unspawn leave a count of 1.
		Assert.Equal(1, sm.GetSpawnCountForObjectDef("probe"));

		// The view planes meet 10 units behind the player and open at 45 degrees.
		Vector3 p = player.transform.position;
		Assert.True(sm.ObjectIsRelevantToPlayer(p + new Vector3(200, 0, 150), 0));
		// A point 200 behind lies outside the view planes, so only a radius large enough to reach
		// them, 200 here but not 50, makes it relevant.
		Assert.False(sm.ObjectIsRelevantToPlayer(p + new Vector3(-200, 0, 0), 50));
		Assert.True(sm.ObjectIsRelevantToPlayer(p + new Vector3(-200, 0, 0), 200));
		Assert.Equal(133, WorldSpawnManager.GetSpaceIndex(2, 5));
	}

	[Fact]
	public void EditModeKeepsTheWorldStill()
	{
		Step();
		// In edit mode, moving three cells changes neither the stage count nor the chunk grid.
		game.mCurrentState = CurrentGameState.GS_EditMode;
		int remaining = sm.GetStageGridRemaining();
		string[] chunks = scene.Chunks().Select(c => c.gridX + "," + c.gridY).ToArray();

		player.transform.position += new Vector3(3 * sm.GridSize(), 0, 0);
		Step(5);

		Assert.Equal(remaining, sm.GetStageGridRemaining());
		Assert.Equal(chunks, scene.Chunks().Select(c => c.gridX + "," + c.gridY));
	}
}
