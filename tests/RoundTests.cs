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
		Assert.Empty(Placed().GroupBy(b => b.transform.position.ToString()).Where(g => g.Count() > 1));
	}
}
