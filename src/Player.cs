/*
 * Moves the ship each frame, only while the game is playing: along x at startSpeed plus stage
 * times speedIncreasePerStage, and along z by the "Horiz" axis times strafeSpeed. It also keeps
 * the round's distance. StartRound must come before Update so that mDefinition and mRoundStats are
 * set. Touching a pickup counts it by type in the round stats and plays its clip; a region warp
 * also records the time and asks the spawn manager to warp.
 */
using UnityEngine;
using System;

/// <summary>
/// Flies along +x at the stage's speed and strafes along z with the "Horiz" axis; collects the
/// pickups it touches.
/// </summary>
public class Player : MonoBehaviour
{
	public ParticleSystem mMagnetEffect;

	[NonSerialized]
	public Vector3 mDesiredVelocity;

	private PlayerDefinition mDefinition;
	private RoundStats mRoundStats;
	private int mStage;
	private double mDistance;
	private double mLastFrameDist;

	void Awake()
	{
		// GameState's Awake must already have run, or Instance() is null here.
		GameState.Instance().mPlayer = this;
	}

	public void InitGameMode(PlayerDefinition def)
	{
		mDefinition = def;
	}

	public void StartRound(RoundStats roundStats, PlayerDefinition def)
	{
		mDefinition = def;
		mRoundStats = roundStats;
		Array.Clear(roundStats.mPowerupCounts, 0, roundStats.mPowerupCounts.Length);
		mStage = 0;
		mDistance = 0;
		mLastFrameDist = 0;
		transform.position = GameState.Instance().mPlayerStartPoint.transform.position;
	}

	public void AdvanceToStage(int stage)
	{
		mStage = stage;
	}

	public float CurrentStageSpeed()
	{
		// Worked example with the example world's values: at stage 3 this gives 2500 + 3 × 500 =
		// 4000.
		return mDefinition.startSpeed + mStage * mDefinition.speedIncreasePerStage;
	}

	void Update()
	{
		if (GameState.Instance().mCurrentState != CurrentGameState.GS_Playing)
			return;

		mDesiredVelocity = new Vector3(CurrentStageSpeed(), 0, RTSInput.GetAxis("Horiz") * mDefinition.strafeSpeed);
		Vector3 move = mDesiredVelocity * Time.deltaTime;
		transform.position += move;
		// Only the x part is counted, so strafing along z adds no distance.
		mLastFrameDist = move.x;
		mDistance += move.x;
	}

	/// <summary>How far along x the player moved last frame.</summary>
	public double LastFrameDist()
	{
		return mLastFrameDist;
	}

	/// <summary>The round's total distance, teleports aside.</summary>
	public double Distance()
	{
		return mDistance;
	}

	public bool CanGrabPowerup(Powerup.PowerupType type)
	{
		return GameState.Instance().mCurrentState == CurrentGameState.GS_Playing;
	}

	public void TriggerMagnetEffect()
	{
		if (mMagnetEffect)
			mMagnetEffect.Play();
	}

	public void NotifyTouchedPowerup(Powerup.PowerupType type, AudioClip clip)
	{
		// The count is indexed by the enum value, matching RoundStats' array of one slot per type
		// name.
		mRoundStats.mPowerupCounts[(int)type]++;
		GetComponent<AudioSource>().PlayOneShot(clip);

		if (type == Powerup.PowerupType.PT_RegionWarp)
		{
			Powerup_RandomSpawner.lastTimeUsedRegionWarp = Time.time;
			GameState.Instance().spawnManager.WarpPlayerThroughRegion();
		}
	}

	public void CleanupRound()
	{
		mDesiredVelocity = Vector3.zero;
	}

	public PlayerStats StatsLogic()
	{
		return GameState.Instance().mStatsLogic;
	}

	public PlayerCurrentStats Stats()
	{
		return GameState.Instance().mStats;
	}
}
