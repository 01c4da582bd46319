/*
 * These tests place pickup spawners ahead of the player and check the type each one picks, using
 * the stage progress, unlocks, distances and a day-stable random choice. They also fly the player
 * into pickups to check collecting, effects, recycling and the magnet's wider reach. Only rewrites
 * the prefab frequencies before a spawner is placed, and that placement is when the pick happens.
 * Touch and FlyTo rely on the player's line, with the contact coming on the third frame.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using T = Powerup.PowerupType;

public class PickupTests : SceneTest
{
	/// <summary>Starts the round with no pattern rows placed, so that only the tests' spawners pick.</summary>
	void Begin(float firstFrame = FRAME)
	{
		sm.mBuildingSpawnDistance = -1000;
		// firstFrame sets the length of the first frame, which lets a test push Time.time forward.
		Engine.Step(firstFrame);
	}

	void Only(params T[] types)
	{
		// Every prefab is rewritten, so each call replaces the earlier list instead of adding to
		// it.
		foreach (PowerupPrefabInfo info in sm.mPowerupPrefabs)
			info.mFrequency = types.Contains(info.Prefab.GetComponent<Powerup>().mType) ? 1 : 0;
	}

	void Equip(ItemID id)
	{
		game.mStats.mUnlockedItems.Add(id);
		game.mStats.mEquippedItems.Add(id);
	}

	/// <summary>The type a spawner placed this far ahead of the player picks, or null.</summary>
	T? Pick(float ahead = 1000)
	{
		// Each call places a new spawner, so two calls at one x pick twice for the same tile.
		GameObject p = Spawner(player.transform.position.x + ahead).spawnedPowerup;
		// Gives null when the spawner picked nothing.
		return p ? p.GetComponent<Powerup>().mType : (T?)null;
	}

	/// <summary>Flies the player on its line into x, from 280 units back: it touches on the third frame.</summary>
	void FlyTo(float x)
	{
		player.transform.position = new Vector3(x - 280, 0, 0);
		Step(3);
	}

	Powerup Touch()
	{
		// The spawner goes 280 ahead, so FlyTo starts the player again at its current x.
		float x = player.transform.position.x + 280;
		Powerup p = Spawner(x).spawnedPowerup.GetComponent<Powerup>();
		FlyTo(x);
		return p;
	}

	int Count(T type)
	{
		// The counters are indexed by the type's enum value.
		return game.roundStats.mPowerupCounts[(int)type];
	}

	[Fact]
	public void ASpawnerPicksAnAllowedPickupAndHoldsIt()
	{
		Begin();
		Only(T.PT_Jump);
		Powerup_RandomSpawner s = Spawner(1000);

		Powerup p = s.spawnedPowerup.GetComponent<Powerup>();
		Assert.Equal(T.PT_Jump, p.mType);
		Assert.True(p.gameObject.activeInHierarchy);
		Assert.Same(s.transform, p.transform.parent);
		Assert.Equal("(1000.0, 0.0, 0.0)", p.transform.position.ToString());
	}

	[Fact]
	public void TheTouchingPlayerCollectsThePickupOnceWithItsSoundAndEffect()
	{
		Begin();
		Only(T.PT_Jump);
		Powerup p = Touch();
		Step(10);

		// Only index 1 (PT_Jump) has counted once, ten frames after the contact.
		Assert.Equal(new[] { 0, 1, 0, 0, 0, 0 }, game.roundStats.mPowerupCounts);
		Assert.True(player.GetComponent<AudioSource>().isPlaying);
		// These are private static effect pools, one queue per type, read by reflection. Exactly
		// one Jump effect must be active.
		var pools = (Queue<ParticleSystem>[])typeof(WorldSpawnManager).GetField("mPowerupEffectPools", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		ParticleSystem fx = pools[(int)T.PT_Jump].Single(f => f.gameObject.activeSelf);
		Assert.True(fx.isPlaying);
		// The effect is placed 50 units ahead of the pickup on x.
		Assert.Equal((p.transform.position + new Vector3(50, 0, 0)).ToString(), fx.transform.position.ToString());
		// The collected pickup is recycled: it is inactive, unparented, retagged and cut from its
		// spawner.
		Assert.False(p.gameObject.activeSelf);
		Assert.Null(p.transform.parent);
		Assert.Equal(WorldSpawnManager.TAG_RECYCLED_POWERUP, p.gameObject.tag);
		Assert.Null(p.mySpawner);
		Assert.False(player.mMagnetEffect.isPlaying);
		// Fifteen more frames end the effect, and it is switched off.
		Step(15);
		Assert.False(fx.gameObject.activeSelf);
	}

	[Fact]
	public void TheMagnetDoublesAPickupsReach()
	{
		Begin();
		SphereCollider reach = Spawner(1000).spawnedPowerup.GetComponent<SphereCollider>();
		Equip(ItemID.Ability_Magnet);
		sm.NotifyAbilitiesChanged();

		// The radius is doubled from 20 to 40.
		Assert.Equal(40, reach.radius);
	}

	[Fact]
	public void ARegionWarpTakesThePlayerToTheEndOfTheStage()
	{
		Begin();
		Only(T.PT_RegionWarp);
		Cross(4);
		// The end of the stage's remaining blocks, counted from the cell of the pickup.
		int stageEnd = (int)(player.transform.position.x / sm.GridSize()) + sm.GetStageGridRemaining() + 1;
		Touch();

		Assert.Equal(1, sm.CurrentStage());
		Assert.Equal(Time.time, Powerup_RandomSpawner.lastTimeUsedRegionWarp);
		// The stage counter moves to 1, and the player lands within 1 unit of the end cell times
		// the grid size.
		Assert.Equal(stageEnd * sm.GridSize(), player.transform.position.x, 1.0f);
	}

	[Fact]
	public void AWhizbyWhooshesJustBeforeThePassAndGoesBackToThePool()
	{
		Begin();
		GameObject whoosh = sm.WhizbyObjects.Peek();
		AudioSource sound = whoosh.GetComponent<AudioSource>();
		sm.PlayWhizby(new Vector3(500, 0, 40), 0.5f);

		// Taking one of the ten pooled whooshes leaves nine.
		Assert.Equal(9, sm.WhizbyObjects.Count);
		Assert.Equal("(500.0, 0.0, 40.0)", whoosh.transform.position.ToString());
		// The sound is silent after 11 frames, plays by frame 13 and still at 33, and has stopped
		// by 36, when the whoosh is back on top of the pool.
		Step(11);
		Assert.False(sound.isPlaying);
		Step(2);
		Assert.True(sound.isPlaying);
		Step(20);
		Assert.True(sound.isPlaying);
		Step(3);
		Assert.False(sound.isPlaying);
		Assert.Same(whoosh, sm.WhizbyObjects.Peek());
		Assert.Equal(10, sm.WhizbyObjects.Count);
	}

	[Fact]
	public void StageLimitsAndUnlockRequirementsRuleOutPickups()
	{
		Begin();
		Only(T.PT_Pain);
		sm.mPowerupPrefabs[(int)T.PT_Pain].mMaxStage = 1;
		// With max stage 1, Pain is picked at stage 1 but not at 0 or 2.
		Assert.Null(Pick(1000));
		sm.OverrideStage(1);
		Assert.Equal(T.PT_Pain, Pick(1100));
		sm.OverrideStage(2);
		Assert.Null(Pick(1200));

		Only(T.PT_Shield);
		// Shield is picked only after Ability_Magnet is unlocked.
		Assert.Null(Pick(1300));
		game.mStats.mUnlockedItems.Add(ItemID.Ability_Magnet);
		Assert.Equal(T.PT_Shield, Pick(1400));
	}

	[Fact]
	public void BoostsWaitUntilFifteenPercentOfTheStage()
	{
		Begin();
		Only(T.PT_Boost);
		Cross(2); // 0 of the stage's 6 blocks
		Assert.Null(Pick());
		Cross(1); // 1 of 6: 17%
		Assert.Equal(T.PT_Boost, Pick());
	}

	[Fact]
	public void PastEightyPercentAQuarterOfTheTilesForceABoostOnceItIsUnlocked()
	{
		Begin();
		Only(T.PT_Jump);
		Cross(6); // 4 of 6: 67%
		Assert.Equal(0, Boosts(1000));
		Cross(1); // 5 of 6: 83%
		// Only Jump is allowed, yet at 83% about a quarter of 200 tiles (25 to 75) give boosts.
		// With Pickup_SpeedBoost locked, none do.
		Assert.InRange(Boosts(1000), 25, 75);
		game.mStats.mUnlockedItems.Remove(ItemID.Pickup_SpeedBoost);
		Assert.Equal(0, Boosts(4000));
	}

	/// <summary>Boosts picked by 200 spawners on neighbouring tiles.</summary>
	int Boosts(float ahead)
	{
		int boosts = 0;
		for (int i = 0; i < 200; ++i)
		{
			// The spawners are placed 10 units apart, and each is recycled into its bucket once
			// read.
			Powerup_RandomSpawner s = Spawner(player.transform.position.x + ahead + 10 * i);
			boosts += s.spawnedPowerup.GetComponent<Powerup>().mType == T.PT_Boost ? 1 : 0;
			sm.RecycleBuildingIntoBucket(s, ExampleScene.SPAWNER, true, false);
		}
		return boosts;
	}

	[Fact]
	public void RegionWarpsNeedRoomInTheStageAndTwentySecondsSinceTheLastOne()
	{
		Begin(30); // a first frame of 30 s, so that 20 s can have passed since a warp
		Only(T.PT_RegionWarp);
		Cross(3); // progress 1, 5 cells remaining
		Assert.Null(Pick());
		Cross(1); // progress 2, 4 remaining
		Assert.Equal(T.PT_RegionWarp, Pick(1000));
		// 19.9 s since the last warp is too soon, and 20.1 s is enough.
		Powerup_RandomSpawner.lastTimeUsedRegionWarp = Time.time - 19.9f;
		Assert.Null(Pick(1100));
		Powerup_RandomSpawner.lastTimeUsedRegionWarp = Time.time - 20.1f;
		Cross(1); // 3 remaining
		Assert.Equal(T.PT_RegionWarp, Pick());
		Cross(1); // 2 remaining
		// With only 2 cells remaining, no warp is picked.
		Assert.Null(Pick());
	}

	[Fact]
	public void PickupsOfATypeKeepTheirDistanceButCoinsMayCluster()
	{
		Begin();
		foreach (PowerupPrefabInfo info in sm.mPowerupPrefabs)
			info.mMinDistanceBetween = 500;
		Only(T.PT_Jump);
		Assert.Equal(T.PT_Jump, Pick(1000));
		// Every type keeps 500 apart, so a Jump at 1000 rules out 1499 but not 1500.
		Assert.Null(Pick(1499));
		Assert.Equal(T.PT_Jump, Pick(1500));

		Only(T.PT_Coin);
		Assert.Equal(T.PT_Coin, Pick(1600));
		// Two coins at one x are both picked, since coins ignore the distance.
		Assert.Equal(T.PT_Coin, Pick(1600));
	}

	[Fact]
	public void TheSameTileGivesTheSamePickThatDay()
	{
		Begin();
		Cross(3);
		List<T> picks = new List<T>();
		for (int i = 0; i < 20; ++i)
		{
			T first = Pick(1000 + 100 * i).Value;
			// Picking twice on one tile gives the same type, and across the 20 tiles more than one
			// type appears.
			Assert.Equal(first, Pick(1000 + 100 * i));
			picks.Add(first);
		}
		Assert.True(picks.Distinct().Count() > 1);
	}

	[Fact]
	public void ABuildingInBetweenBlocksTheGrabAndTheNextContactWithoutItCollects()
	{
		Begin();
		Only(T.PT_Jump);
		Powerup_RandomSpawner s = Spawner(280);
		Powerup p = s.spawnedPowerup.GetComponent<Powerup>();
		// The tower at x 245 stands between the player, starting at 0, and the pickup at 280.
		SpawnObjectScriptBase tower = sm.GetBuildingFromBucket(ExampleScene.TOWER, new Vector3(245, 0, 0), Quaternion.identity);
		FlyTo(280);
		Assert.Equal(0, Count(T.PT_Jump));
		Assert.True(p.gameObject.activeInHierarchy);
		Assert.Equal("(280.0, 0.0, 0.0)", p.transform.position.ToString());

		sm.RecycleBuildingIntoBucket(tower, ExampleScene.TOWER, true, false);
		// With the tower recycled, the same pickup is collected on the next flight.
		FlyTo(280);
		Assert.Equal(1, Count(T.PT_Jump));
	}

	[Fact]
	public void AWorldPickupGoesBackToItsBucketAndIsGrabbedAgainWithTheMagnetEffectWhenEquipped()
	{
		GameObject coin = scene.Prefab("WorldCoin");
		Powerup template = coin.AddComponent<Powerup>();
		template.mType = T.PT_Coin;
		SphereCollider trigger = coin.AddComponent<SphereCollider>();
		trigger.isTrigger = true;
		trigger.radius = 20;
		// A prefab with a Powerup of type PT_Coin and a 20-radius trigger is registered, so it can
		// be placed from a bucket.
		scene.world.ObjectDefinitions.Add(new SpawnObjectInfo { id = "WorldCoin", prefab = coin });
		Begin();
		game.mStats.mUnlockedItems.Add(ItemID.Ability_Magnet);

		SpawnObjectScriptBase placed = sm.GetBuildingFromBucket(template.classIdx, new Vector3(280, 0, 0), Quaternion.identity);
		FlyTo(280);
		// Collected with the magnet only unlocked, the coin goes back to its pool and the magnet
		// effect stays off.
		Assert.True(sm.ObjectIsInPool(placed));
		Assert.False(placed.gameObject.activeSelf);
		Assert.False(player.mMagnetEffect.isPlaying);

		game.mStats.mEquippedItems.Add(ItemID.Ability_Magnet);
		// The same object comes back out of the bucket at x 280.
		Assert.Same(placed, sm.GetBuildingFromBucket(template.classIdx, new Vector3(280, 0, 0), Quaternion.identity));
		FlyTo(280);
		Assert.Equal(2, Count(T.PT_Coin));
		// Once the magnet is equipped, the second coin is counted and the magnet effect plays.
		Assert.True(player.mMagnetEffect.isPlaying);
	}

	[Fact]
	public void Magnet2QuadruplesEveryPickupsReachMagnetWinsWhenBothAndRegionWarpsKeepTheirs()
	{
		Begin();
		Equip(ItemID.Ability_Magnet2);
		sm.NotifyAbilitiesChanged();
		// Magnet2 alone gives 80, four times 20, and with Magnet added as well the radius is 40.
		AssertReach(80);
		Equip(ItemID.Ability_Magnet);
		sm.NotifyAbilitiesChanged();
		AssertReach(40);
	}

	void AssertReach(float radius)
	{
		// Destroyed pickups are dropped by Unity's null check, and 60 live ones are expected.
		// Region warps keep a radius of 20.
		List<Powerup> all = Powerup.allSpawnedPowerups.Where(p => p).ToList();
		Assert.Equal(60, all.Count);
		Assert.All(all, p => Assert.Equal(p.mType == T.PT_RegionWarp ? 20 : radius, p.GetComponent<SphereCollider>().radius));
	}
}
