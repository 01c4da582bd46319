using System.Linq;
using UnityEngine;
using Xunit;

public class RoundTests : SceneTest
{
	[Fact]
	public void ARoundStartsWithThePlayerAtTheStartAndFilledPoolsAndChunksAroundIt()
	{
		game.mPlayerStartPoint.transform.position = new Vector3(100, 0, 0);
		Step();

		Assert.Equal(new Vector3(100, 0, 0).ToString(), player.transform.position.ToString());
		Assert.Equal(0, sm.CurrentStage());
		// Each class gets the most any chosen pattern needs, for every chunk, and 20 more for one
		// that game events spawn: 32 towers (pattern 0), 14 blocks (pattern 1), 3 spawners, 0 beacons.
		BuildingPool[] buckets = scene.Field<BuildingPool[]>("mBuildingPoolBuckets");
		SpawnObjectScriptBase[] placed = Placed();
		Assert.Equal(new[] { 32 * 12, 14 * 12, 3 * 12, 20 }, buckets.Select((b, i) => b.mPool.Count + placed.Count(p => p.classIdx == i)));
		Assert.Equal(new[] { "0,0", "1,-1", "1,0", "1,1", "2,-1", "2,0", "2,1" },
			scene.Chunks().Where(c => c.spawned).Select(c => c.gridX + "," + c.gridY).OrderBy(s => s));
	}

	[Fact]
	public void PatternRowsArePlacedOnlyWithinTheSpawnDistanceAndEachObjectOnce()
	{
		sm.mBuildingSpawnDistance = 12000;
		Step(30);

		float farthest = Placed().Max(b => b.transform.position.x);
		Assert.InRange(farthest - player.transform.position.x, 11000, 12000);
		Assert.DoesNotContain(Placed().GroupBy(b => b.transform.position.ToString()), g => g.Count() > 1);
	}
}

public class StreamTests : SceneTest
{
	[Fact]
	public void ChunksOutOfRangeAreRecycledWithTheirDisablesDeferred()
	{
		Step();
		Cross(2);
		SpawnObjectScriptBase[] behind = Placed().Where(b => scene.Chunks()[b.spawnedChunkIdx].gridX == 2).ToArray();
		Assert.True(behind.Length > 8);

		Cross(1);

		// Each is back in its bucket, some already taken again for the chunks ahead; four are
		// disabled a frame.
		Assert.DoesNotContain(scene.Chunks(), c => c.spawned && c.gridX == 2);
		Assert.All(behind, b => Assert.True(b.recycled || scene.Chunks()[b.spawnedChunkIdx].gridX > 2));
		Assert.Contains(behind, b => b.recycled && b.gameObject.activeSelf);
		Assert.Equal(behind.Length - 4, sm.numPendingDisables);
		Step();
		Assert.Equal(behind.Length - 8, sm.numPendingDisables);
	}

	[Fact]
	public void StagesAdvanceWhenTheirBlocksRunOutAndLaterStagesTeleportBack()
	{
		Step();
		// Stage 0: 6 blocks after a buffer of 3, one counted at the start. Chunks two cells ahead
		// get a pattern only past the buffer and not in the stage's last two blocks.
		Assert.Equal(8, sm.GetStageGridRemaining());
		for (int remaining = 7; remaining > 0; --remaining)
		{
			Cross(1);
			Assert.Equal(remaining, sm.GetStageGridRemaining());
			int aheadX = (int)(player.transform.position.x / sm.GridSize()) + 2;
			SpawnedChunk ahead = scene.Chunks().First(c => c.spawned && c.gridX == aheadX && c.gridY == 0);
			Assert.Equal(remaining > 2, ahead.mPatternIdx >= 0);
		}
		Cross(1);
		Assert.Equal(1, sm.CurrentStage());
		// Stage 1 at 3000 a second: a buffer of 5 blocks; the world moves back at progress -4.
		Assert.Equal(-5, sm.GetStageGridProgress());
		Cross(1);
		Assert.True(player.transform.position.x > sm.GridSize());
		Cross(1);
		Assert.True(player.transform.position.x < sm.GridSize());
		Assert.Equal(-3, sm.GetStageGridProgress());
	}

	[Fact]
	public void TheFirstStageNeverTeleports()
	{
		game.overrideParms = new GameEnvironmentOverride { startStageIndex = 0 };
		Step();
		Assert.Equal(-6, sm.GetStageGridProgress());
		Cross(3);
		Assert.True(player.transform.position.x > 3 * sm.GridSize());
	}
}

public class RestartTests : SceneTest
{
	[Fact]
	public void ARestartReusesThePoolsAndANewShipOnlyAfterAbilitiesChange()
	{
		Step(30);
		Player first = player;
		SpawnObjectScriptBase building = Placed()[0];

		game.StartRound();
		Assert.Same(first, player);
		Assert.True(building && sm.ObjectIsInPool(building));
		Assert.Equal(0, sm.CurrentStage());

		sm.NotifyAbilitiesChanged();
		game.StartRound();
		Step();
		Assert.True(first == null);
		Assert.True(player && player != first);
	}

	[Fact]
	public void LeavingTheModeDestroysTheWorld()
	{
		scene.world.alwaysSpawnClouds = true;
		Step(30);
		Player ship = player;
		SpawnObjectScriptBase placed = Placed()[0];
		Cloud pooledCloud = scene.Field<System.Collections.Generic.Queue<Cloud>>("mCloudPool").Peek();
		Powerup pickup = Powerup.allSpawnedPowerups[0];

		sm.CleanupWorld(true);

		Assert.True(ship == null && placed == null && pooledCloud == null && pickup == null);
		Assert.Empty(Powerup.allSpawnedPowerups);
		Assert.Empty(sm.WhizbyObjects);
	}
}
