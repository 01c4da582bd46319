/*
 * Pickups placed in the world detect the player's trigger contact, check line of sight through the
 * buildings layer, then hand their type and sound to the player and return themselves to a pool.
 * Each instance adds itself to a shared static list on Awake, and ResetAllPowerupsList empties it.
 * A pickup is recycled one of two ways: into the spawn manager's bucket when it has a spawnable
 * class index, or into a random spawner's per-prefab queue when SetOwnerSpawner gave it an owner.
 * The hit flag lets one pickup count once, and is cleared on spawn and on owner assignment.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class Powerup : SpawnObjectScriptBase
{
	public enum PowerupType
	{
		PT_Boost,
		PT_Jump,
		PT_Coin,
		PT_Pain,
		PT_RegionWarp,
		PT_Shield
	}

	/// <summary>
	/// Type handed to the player on pickup and checked by CanGrabPowerup; region warps are also
	/// left out of collider radius scaling.
	/// </summary>
	public PowerupType mType;

	public AudioClip mPickupSound;
	public ParticleSystem mHitEffect;

	/// <summary>
	/// Shared by all pickups and used by DoDeath for bucket recycling;
	/// Powerup_RandomSpawner.ResetRound assigns it.
	/// </summary>
	public static WorldSpawnManager spawnManager;

	[System.NonSerialized]
	public Powerup_RandomSpawner mySpawner = null;

	/// <summary>
	/// Index into the owner spawner's pool array that this pickup returns to; -1 while it has no
	/// owner.
	/// </summary>
	[System.NonSerialized]
	private int mySpawnerPrefabIndex = -1;

	/// <summary>
	/// Set on the first accepted contact so later trigger events are ignored until OnSpawnedInWorld
	/// or SetOwnerSpawner clears it.
	/// </summary>
	bool hit = false;

	/// <summary>
	/// Unscaled radius; the applied radius is this times WorldSpawnManager.powerupScale, e.g. 20 *
	/// 0.5 = 10.
	/// </summary>
	public float defaultCollisionRadius = 20f;
	/// <summary>
	/// Marks that ResetRadius has run; SetupTemplate_WorldLoaded warns when it finds this already
	/// set.
	/// </summary>
	public bool setRadius = false;

	/// <summary>
	/// The capacity only preallocates; Awake appends every instance, pooled ones included, and only
	/// ResetAllPowerupsList removes entries.
	/// </summary>
	public static List<Powerup> allSpawnedPowerups = new List<Powerup>(1000);

	public override bool IsDynamic()
	{
		return true;
	}

	/// <summary>
	/// Applies the scaled radius to the capsule collider if there is one, otherwise to the sphere
	/// collider; region warps keep their authored size but are still marked as set.
	/// </summary>
	public void ResetRadius(GameState game)
	{
		float powerupScale = WorldSpawnManager.powerupScale;

		float colliderRadius = powerupScale * defaultCollisionRadius;
		if (mType != PowerupType.PT_RegionWarp)
		{
			CapsuleCollider capsuleCollider = gameObject.GetComponent<CapsuleCollider>();
			if (capsuleCollider)
			{
				if (capsuleCollider.radius != colliderRadius)
						capsuleCollider.radius = colliderRadius;
			}
			else
			{
				SphereCollider sphereCollider = gameObject.GetComponent<SphereCollider>();
				if (sphereCollider)
				{
					if (sphereCollider.radius != colliderRadius)
						sphereCollider.radius = colliderRadius;
				}
			}
		}
		setRadius = true;
	}


	
	public override void SetupTemplate_WorldLoaded()
	{
		base.SetupTemplate_WorldLoaded();

		// Skips setup in edit mode or before the game state exists, which leaves setRadius false.
		if (GameState.Instance() == null || !Application.isPlaying)
			return;

		if (setRadius)
		{
			Debug.LogWarning("Double set radius!", gameObject);
		}

		GameState game = GameState.Instance();
		if (game && !game.editor)
		{
			ResetRadius(game);
		}
	}

	
	public override void OnSpawnedInWorld()
	{
		// A classIdx of -1 means DoDeath will depend on an owner spawner instead of the bucket.
		if (Debug.isDebugBuild && classIdx == -1)
			Debug.LogWarning("Powerup spawned without a spawnable class index...");

		// A reused pooled instance arrives with hit still true from its last pickup; clearing it
		// makes it collectable again.
		hit = false;

		base.OnSpawnedInWorld();
	}

	void Awake()
	{
		allSpawnedPowerups.Add(this);
	}

	public static void ResetAllPowerupsList()
	{
		allSpawnedPowerups.Clear();
	}
	
	/// <summary>
	/// Only the first player contact that collects the pickup counts; hit blocks repeats until
	/// the pickup is respawned or reassigned.
	/// </summary>
	void OnTriggerEnter(Collider other)
	{
		Player player = GameState.Instance().mPlayer;
		// Only the player's own collider counts; any other collider entering the trigger is
		// ignored.
		if (other == player.GetComponent<Collider>() && !hit)
		{
			PlayerStats stats = GameState.Instance().mStatsLogic;
			PlayerCurrentStats playerStats = GameState.Instance().mStats;

			// Do a raycast test against walls and buildings to ensure powerup doesn't get through.
			// There's something about the sheer size and distance from the player camera of these
			// powerups that makes it difficult to put them behind regions and not have them peek through.
			Vector3 targetWorldPos = GetComponent<Collider>().bounds.center;
			Vector3 playerCenter = other.bounds.center;
			
			// Vector from pickup to player; its magnitude caps the ray so only building geometry
			// between the two can block the pickup.
			Vector3 rayEnd = playerCenter - targetWorldPos;
			RaycastHit rayHit;
			// The mask 1 << LAYER_BUILDINGS tests only that layer; on a hit the contact is ignored
			// without setting hit, so the pickup stays collectable.
			if(!Physics.Raycast(targetWorldPos, rayEnd.normalized, out rayHit, rayEnd.magnitude, 1 << GameState.LAYER_BUILDINGS))
			{
				bool canGrab = player.CanGrabPowerup(mType);

				if(canGrab)
				{
					// Trigger player magnet FX if necessary
					if(stats.IsAbilityActive(playerStats, ItemID.Ability_Magnet) || stats.IsAbilityActive(playerStats, ItemID.Ability_Magnet2))
					{
						player.TriggerMagnetEffect();
					}

					// touch player
					hit = true;
					DoTouchPlayer(player);
				}
			}
		}
	}

	/// <summary>
	/// Notifies the player, plays a pooled hit effect from the spawn manager when mHitEffect is
	/// assigned, then recycles the pickup through DoDeath.
	/// </summary>
	private void DoTouchPlayer(Player p)
	{
		p.NotifyTouchedPowerup(mType, mPickupSound);

		if(mHitEffect)
		{
			ParticleSystem fx = GameState.Instance().spawnManager.GetPowerupFX(this.mType, this.gameObject);
			if(fx)
			{
				// just move it down the x axis so it doesn't mess with next level geo gen
				Vector3 VFXoffset = new Vector3(50,0,0);
				fx.gameObject.transform.position = this.transform.position + VFXoffset;
				
				fx.gameObject.SetActive(true);
				fx.time = 0;
				fx.Play();
				GameState.Instance().spawnManager.RecyclePowerupFX(this.gameObject, fx, mType);
			}
		}
		DoDeath();
	}

	/// <summary>
	/// Called with null and -1 when returned to a random spawner pool, and with the spawner and
	/// chosen index when placed; both paths reset hit.
	/// </summary>
	public void SetOwnerSpawner(Powerup_RandomSpawner spawner, int prefabIdx)
	{
		hit = false;
		mySpawner = spawner;
		mySpawnerPrefabIndex = prefabIdx;
	}

	/// <summary>
	/// Bucket recycling takes priority when classIdx is set, and is skipped if the object is
	/// already marked recycled; otherwise the owner spawner's queue receives it at the stored
	/// prefab index. With neither, nothing is recycled, and only editor debug builds log a warning.
	/// </summary>
	private void DoDeath()
	{
		this.spawnedChunkIdx = -1;

		if (classIdx >= 0)
		{
			if (!recycled)
			{
				spawnManager.RecycleBuildingIntoBucket(this, classIdx, true, false);
			}
		}
		else
		{
			if (mySpawner)
			{
				Powerup_RandomSpawner.RecyclePowerup(mySpawnerPrefabIndex, this.gameObject);
			}
			else if(Debug.isDebugBuild && Application.isEditor)
			{
				// Just highlight some cases where random powerup recycling might be failing during dev
				string parentName = string.Empty;
				if(gameObject.transform.parent)
				{
					parentName = gameObject.transform.parent.gameObject.name;
				}
				Debug.LogWarning("Couldn't recycle powerup: " + gameObject.name + " parent name: " + parentName + " Type: " + mType + " Spawner prefab index: " + mySpawnerPrefabIndex + "classIdx: " + classIdx);
			}
		}
	}
	
	/// <summary>
	/// Disables the collider so no trigger fires in flight, then for up to 0.25 s pulls the pickup
	/// toward a point 10 units ahead of the player in x plus a velocity lead, keeping its own
	/// height. The lerp factor is squared progress, e.g. halfway gives 0.25, applied from the
	/// current position each frame. It stops early within 5 units and collects only if the player
	/// can still grab this type.
	/// </summary>
	IEnumerator LerpToPlayer(Player p)
	{
		GetComponent<Collider>().enabled = false;
		float time = .25f;
		float timeLeft = time;
		Transform t = this.transform;
		Transform playerT = p.transform;
		while(timeLeft > 0)
		{
			// Frames with zero delta time neither advance the timer nor move the pickup.
			if(Time.deltaTime > 0)
			{
				timeLeft -= Time.deltaTime;
				float val = Mathf.Clamp((time-timeLeft)/time ,0,1);
				val = val * val;
				Vector3 desiredPos = playerT.position + new Vector3(10, 0, 0) + p.mDesiredVelocity * .05f;
				desiredPos.y = t.position.y;
				t.position = Vector3.Lerp(t.position, desiredPos, val);
				
				if( (desiredPos - t.position).sqrMagnitude < 5*5)
					break;
			}
			yield return null;
		}
		
		if(p.CanGrabPowerup(mType))
		{	
			DoTouchPlayer(p);
		}
	}
}
