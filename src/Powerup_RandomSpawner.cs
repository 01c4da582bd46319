/*
 * Spawn points pick a pickup at random from a set of prefabs when they appear in the world, and
 * draw instances from per-prefab queues of pooled objects. ResetRound must run first each round:
 * it stores the spawn manager here and on Powerup, clears the spacing record, tops each queue up
 * to ten inactive instances, and finds the first boost prefab. On spawn, GetRandomPowerup seeds
 * the random generator from the date and the spawner's rounded position, filters prefabs through
 * ValidatePrefabSpawnChoice and picks one by frequency. The pickup is parented to the spawner and
 * returns to its queue either when collected or when the spawner is recycled while still owning
 * it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Powerup_RandomSpawner : SpawnObjectScriptBase
{	
	[System.NonSerialized]
	public GameObject spawnedPowerup = null;

	[System.NonSerialized]
	private int spawnedPrefabIndex = 0;

	private static WorldSpawnManager spawnManager;
	/// <summary>
	/// Maps each prefab to the x position where it was last placed; enforces each prefab's minimum
	/// spacing and is cleared every round.
	/// </summary>
	private static Dictionary<GameObject, float> mPerPowerupTypeDistanceSpawned = new Dictionary<GameObject, float>();

	/// <summary>
	/// One queue per prefab, indexed like spawnManager.mPowerupPrefabs.
	/// </summary>
	private static Queue<GameObject>[] mPowerupPools = null;
	/// <summary>
	/// Reused scratch list of the prefab indices that passed validation for the current pick.
	/// </summary>
	private static List<int> validPowerupIndices;
	/// <summary>
	/// Found once and kept across rounds; stays -1 if no prefab is a boost.
	/// </summary>
	private static int boostPowerupIdx = -1;
	/// <summary>
	/// Pooled instances are created at this far-off point and left inactive.
	/// </summary>
	private static Vector3 RECYCLE_LOC = new Vector3(-10000, 0, -10000);
	/// <summary>
	/// Time.time of the last region warp use; 0 disables the 20-second check in
	/// ValidatePrefabSpawnChoice.
	/// </summary>
	public static float lastTimeUsedRegionWarp =0f;
	
	public override bool IsDynamic()
	{
		return true;
	}

	public static void ResetRound(WorldSpawnManager sm)
	{
		spawnManager = sm;
		mPerPowerupTypeDistanceSpawned.Clear();

		PowerupPrefabInfo[] powerups = spawnManager.mPowerupPrefabs;
		
		Powerup.spawnManager = sm;
		
		// The pool array is created only once, so its length comes from the prefab count at the
		// first call.
		if(mPowerupPools == null)
		{
			mPowerupPools = new Queue<GameObject>[powerups.Length];
		}
		
		for(int prefabIdx = 0; prefabIdx < mPowerupPools.Length; ++prefabIdx)
		{
			const int POWERUP_POOL_SIZE = 10;
			if(mPowerupPools[prefabIdx] == null)
			{
				mPowerupPools[prefabIdx] = new Queue<GameObject>(POWERUP_POOL_SIZE);
			}
			
			Queue<GameObject> powerupQueue = mPowerupPools[prefabIdx];
			// Refills to 10 per prefab; pickups handed out and not returned are not counted, so
			// new instances make up the shortfall.
			while(powerupQueue.Count < POWERUP_POOL_SIZE)
			{
				GameObject go = spawnManager.mPowerupPrefabs[prefabIdx].Prefab;
				GameObject newObj = SpawnPowerup(go, RECYCLE_LOC);
				newObj.SetActive(false);
				powerupQueue.Enqueue(newObj);
			}
		}

		validPowerupIndices = new List<int>(powerups.Length);
		// Searches only while the index is unknown, taking the first prefab whose Powerup type is
		// PT_Boost.
		if (boostPowerupIdx == -1)
		{
			for (int i = 0; i < powerups.Length; ++i)
			{
				if (powerups[i].Prefab.GetComponent<Powerup>().mType == Powerup.PowerupType.PT_Boost)
				{
					boostPowerupIdx = i;
					break;
				}
			}
		}
	}

	/// <summary>
	/// Destroys only the instances waiting in the queues; pickups out in the world are untouched.
	/// ResetRound must have created the pools first.
	/// </summary>
	public static void DestroyPools()
	{
		for(int prefabIdx = 0; prefabIdx < mPowerupPools.Length; ++prefabIdx)
		{
			Queue<GameObject> powerupQueue = mPowerupPools[prefabIdx];
			while(powerupQueue.Count > 0)
			{
				GameObject go = powerupQueue.Dequeue();
				Destroy(go);
			}
		}
	}

	#region SpawnObjectScriptBase Overrides
	public override void RecycledIntoPool()
	{
		base.RecycledIntoPool();
		if (spawnedPowerup)
		{
			Powerup p = spawnedPowerup.GetComponent<Powerup>();
			// Recycles only while this spawner still owns the pickup; a collected one was already
			// returned with its owner cleared and may now belong to another spawner.
			if (p.mySpawner == this)
			{
				RecyclePowerup(spawnedPrefabIndex, spawnedPowerup);
			}
		}
	}
	#endregion

	/// <summary>
	/// Reuses a queued instance, placing and activating it, or instantiates a new one when that
	/// prefab's queue is empty, so the pool grows on demand.
	/// </summary>
	private GameObject GetPowerup(int prefabIndex, Vector3 position)
	{
		GameObject go = null;
		if(mPowerupPools[prefabIndex].Count > 0)
		{
			go = mPowerupPools[prefabIndex].Dequeue();
			Powerup p = go.GetComponent<Powerup>();
			p.myTransform.position = position;
			p.myTransform.rotation = Quaternion.identity;
			go.SetActive(true);
		}
		else
		{
			GameObject prefab = spawnManager.mPowerupPrefabs[prefabIndex].Prefab;
			go = SpawnPowerup(prefab, position);
		}
		
		return go;
	}
	/// <summary>
	/// Instantiates the prefab and runs the spawnable setup and the world-loaded template setup on
	/// its Powerup, which sizes the collider while the game is running.
	/// </summary>
	private static GameObject SpawnPowerup(GameObject prefab, Vector3 position)
	{
		GameObject go = (GameObject)Instantiate(prefab, position, Quaternion.identity);
		Powerup p = go.GetComponent<Powerup>();
		p.SetupSpawnable();
		p.SetupTemplate_WorldLoaded();

		if(Debug.isDebugBuild)
		{
			p.gameObject.name = p.gameObject.name + "_Spawned";
		}

		return go;
	}

	/// <summary>
	/// Stops coroutines, deactivates, clears ownership (which also resets hit), retags as recycled
	/// and unparents before queuing, so the pooled pickup no longer follows its former spawner.
	/// </summary>
	public static void RecyclePowerup(int prefabIndex, GameObject powerup)
	{
		Powerup p = powerup.GetComponent<Powerup>();
		p.StopAllCoroutines();
		p.SetSpawnableActive(false);
		p.SetOwnerSpawner(null, -1);
		p.gameObject.tag = WorldSpawnManager.TAG_RECYCLED_POWERUP;
		p.myTransform.parent = null;
		mPowerupPools[prefabIndex].Enqueue(powerup);
	}

	public override void OnSpawnedInWorld()
	{		
		// Nothing is placed, and the base handler is skipped too, unless the game is playing,
		// ResetRound has set spawnManager, the world definition is fully loaded and the state is
		// GS_Playing.
		if(!Application.isPlaying)
			return;
		
		if (!spawnManager)
			return;
		
		GameState game = GameState.Instance();
		
		WorldDefinition worldDef = game.worldDef;
		
		if(worldDef == null || !worldDef.fullyLoaded)
			return;
		
		if (GameState.Instance().mCurrentState != CurrentGameState.GS_Playing)
			return;

		int stageNum = 0;
		WorldSpawnManager sm = GameState.Instance().SpawnManager();
		if (sm)
			stageNum = sm.CurrentStage();


		int chosenPrefabIndex;
		// The spawner's x position doubles as the distance value for the minimum-spacing checks.
		spawnedPowerup = GetRandomPowerup(stageNum, out chosenPrefabIndex, this.transform.position.x, this.transform.position);
		if (spawnedPowerup)
		{
			spawnedPowerup.transform.rotation = Quaternion.identity;

			Powerup p = spawnedPowerup.GetComponent<Powerup>();
			p.SetOwnerSpawner(this, chosenPrefabIndex);
			p.gameObject.tag = WorldSpawnManager.TAG_ACTIVE_POWERUP;
			// Parenting makes the pickup follow the spawner; RecyclePowerup undoes it.
			p.myTransform.parent = myTransform;
		}
		else
		{
			Debug.LogError("Couldn't spawn random powerup");
		}
		
		base.OnSpawnedInWorld();
	}
	
	static void InitPowerupFrequencies()
	{
	}
	
	/// <summary>
	/// Rejects a prefab if its object is missing, it is a boost while rotation is under 0.15, it is
	/// a region warp within 3 grid steps of the stage end, under 2 from the start or within 20
	/// seconds of the last warp, its required item is locked, or it is not a coin and was placed
	/// less than its minimum distance back. Otherwise it passes when stageNum is in [mMinStage,
	/// mMaxStage], where a max of -1 means no limit. Example: last placed at x 100, minimum 50,
	/// candidate at 130 gives 30 and is rejected.
	/// </summary>
	bool ValidatePrefabSpawnChoice(PowerupPrefabInfo info, int stageNum, float forDistance)
	{
		float rotPct = GameState.Instance().GetRotationPct();

		Player player = GetPlayer();

		if (info.Prefab == null)
		{
			Debug.LogError("Prefab info for powerup is null");
			return false;
		}

		Powerup prefabPup = info.Prefab.GetComponent<Powerup>();

		bool canSpawnWithUnlockReqs = player.StatsLogic().IsItemUnlocked(player.Stats(), info.mRequiredItemUnlock);

		// Does not spawn around when it'll cause some easy speed boosts
		if (prefabPup != null && prefabPup.mType == Powerup.PowerupType.PT_Boost && rotPct < .15f)
			return false;

		if(prefabPup != null &&prefabPup.mType == Powerup.PowerupType.PT_RegionWarp)
		{
			// Keep region warps away from the start and the end of the stage
			WorldSpawnManager sm = GameState.Instance().spawnManager;
			if(sm.GetStageGridRemaining() < 3 || sm.GetStageGridProgress() < 2)
				return false;
			// Also restrict the timing: no region warp within 20 seconds of the last one used
			if(lastTimeUsedRegionWarp > 0 && Time.time-lastTimeUsedRegionWarp < 20.0f )
				return false;
		}

		if (player && info.mRequiredItemUnlock != ItemID.Unset && !canSpawnWithUnlockReqs)
			return false;

		
		if (player && mPerPowerupTypeDistanceSpawned.ContainsKey(info.Prefab) && prefabPup.mType != Powerup.PowerupType.PT_Coin)
		{
			float lastSpawnedDistance = mPerPowerupTypeDistanceSpawned[info.Prefab];	
			float distToLastPup = forDistance - lastSpawnedDistance;
			
			if (distToLastPup < info.mMinDistanceBetween)
				return false;
		}

		return (stageNum >= info.mMinStage && (info.mMaxStage == -1 || stageNum <= info.mMaxStage));
	}
	
	Player GetPlayer()
	{
		return GameState.Instance().mPlayer;
	}
	
	GameObject GetRandomPowerup(int stageNum, out int prefabIndex, float forDistance, Vector3 position)
	{
		prefabIndex = -1;

		float rotPct = GameState.Instance().GetRotationPct();

		Player player = GetPlayer();

		int tileX = Mathf.RoundToInt(position.x);
		int tileY = Mathf.RoundToInt(position.y);
		// Seeds GameRandom from the date seed plus the rounded tile position, e.g. x 37.6 adds 38
		// * 20 = 760, plus the wrapped y.
		int seed = GameState.Instance().GetDateSeed() + tileX * 20 + GameUtilities.Wrap(tileY, 0, 20);
		GameRandom.Init(seed);

		PowerupPrefabInfo[] prefabChoices = spawnManager.mPowerupPrefabs;
		
		validPowerupIndices.Clear();
		float totalFrequency = 0;

		int forceBoostIdx = -1;
		float forceBoostThreshold = 0.8f;

		// past 80% of the way through the level, sometimes force a speed up to spawn
		if (rotPct > forceBoostThreshold && player.StatsLogic().IsItemUnlocked(player.Stats(), ItemID.Pickup_SpeedBoost))
		{
			if (GameRandom.Range(0f, 1f) < .25f)
			{
				forceBoostIdx = boostPowerupIdx;
			}
		}

		if (forceBoostIdx == -1)
		{
			for (int i = 0; i < prefabChoices.Length; ++i)
			{
				if (this.ValidatePrefabSpawnChoice(prefabChoices[i], stageNum, forDistance))
				{
					totalFrequency += prefabChoices[i].mFrequency;
					validPowerupIndices.Add(i);
				}
			}
		}

		if (forceBoostIdx != -1 || (validPowerupIndices.Count > 0 && totalFrequency > 0))
		{
			if (forceBoostIdx == -1)
			{
				// Takes entry i when a roll falls below its share of the total frequency, and
				// takes the last entry unconditionally. Example with shares 0.5 and 0.5: the first
				// on a roll under 0.5, else the second.
				for (int i = 0; i < validPowerupIndices.Count; ++i)
				{
					float priority = prefabChoices[validPowerupIndices[i]].mFrequency / totalFrequency;
					if (i == validPowerupIndices.Count - 1 || GameRandom.Range(0f, 1f) < priority)
					{
						prefabIndex = validPowerupIndices[i];
						break;
					}
				}
			}
			else
			{
				prefabIndex = forceBoostIdx;
			}
			
			GameObject prefab = spawnManager.mPowerupPrefabs[prefabIndex].Prefab;
			// Records this placement by prefab at the spawner's x before fetching the instance.
			mPerPowerupTypeDistanceSpawned[prefab] = this.transform.position.x;
			spawnedPrefabIndex = prefabIndex;
			
			GameObject powerup = GetPowerup(prefabIndex, position);
			Powerup p = powerup.GetComponent<Powerup>();
			p.SetSpawnableActive(true);

			return powerup;
		}
		
		Debug.LogError("no valid powerups found :( ");
		return null;
	}
}
