using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Parse;

public enum CurrentGameState
{
	GS_Playing,
	GS_Paused,
	GS_EditMode
}

[Serializable]
public class MasterWorldInfo
{
	public string worldID;
	public bool hasLeaderboards;
}

/// <summary>Set by the caller to start a round somewhere else than the world's beginning.</summary>
[Serializable]
public class GameEnvironmentOverride
{
	public int startStageIndex = -1;
	public int patternIndex = -1;
}

/// <summary>
/// The start of the game: sets up input, then plays rounds of the world through the spawn
/// manager.
/// </summary>
public class GameState : MonoBehaviour
{
	public const int LAYER_BUILDINGS = 8;
	private const int IN_WORLD_HIGHSCORE_COUNT = 10;

	private static GameState mInstance;

	public WorldSpawnManager spawnManager;
	public WorldDefinition worldDef;
	public Player[] mPlayerPrefab;
	public GameObject mPlayerStartPoint;
	public GameObject mHorizon;
	public GameObject mHorizonRoot;
	public GameObject mGroundObject;
	public GameObject introBuilding;
	public GameObject floatingTextPrefab;
	public GameObject OculusLeftCam;
	public SunPivot sunPivot;
	public MasterWorldInfo currentMasterWorldInfo;
	public GameEnvironmentOverride overrideParms;
	public bool returningFromPortalWorld;
	public bool editor;

	[NonSerialized]
	public Player mPlayer;
	[NonSerialized]
	public PlayerStats mStatsLogic = new PlayerStats();
	public PlayerCurrentStats mStats = new PlayerCurrentStats();
	[NonSerialized]
	public RoundStats roundStats = new RoundStats();
	[NonSerialized]
	public CurrentGameState mCurrentState = CurrentGameState.GS_Playing;

	public static GameState Instance()
	{
		return mInstance;
	}

	void Awake()
	{
		mInstance = this;
	}

	void Start()
	{
		RTSInput.InitializeInput();
		RTSInput.UpdateUIControllerStrings();
		StartRound();
	}

	void Update()
	{
		RTSInput.TestHotPlug();
	}

	/// <summary>Starts a round, or restarts it; the world finishes loading the first time.</summary>
	public void StartRound()
	{
		if (!worldDef.fullyLoaded)
		{
			worldDef.FinishLoading();
		}
		mCurrentState = CurrentGameState.GS_Playing;
		spawnManager.StartRound(worldDef);
	}

	public WorldSpawnManager SpawnManager()
	{
		return spawnManager;
	}

	/// <summary>How far the sun has turned through the current stage's blocks, 0 to 1.</summary>
	public float GetRotationPct()
	{
		int progress = spawnManager.GetStageGridProgress();
		int blocks = progress + spawnManager.GetStageGridRemaining();
		if (blocks <= 0)
			return 0;
		return Mathf.Clamp((float)progress / blocks, 0, 1);
	}

	/// <summary>Today's date as yyyymmdd: the same all day.</summary>
	public int GetDateSeed()
	{
		DateTime today = DateTime.Today;
		return today.Year * 10000 + today.Month * 100 + today.Day;
	}

	public void SetPaused(bool paused)
	{
		Time.timeScale = paused ? 0 : 1;
		mCurrentState = paused ? CurrentGameState.GS_Paused : CurrentGameState.GS_Playing;
	}

	public bool RegionClearedShouldContinue()
	{
		return mCurrentState == CurrentGameState.GS_Playing;
	}

	public IEnumerator GetInWorldPlayerHighscores(Action<List<ParseScore>> onScores)
	{
		return ParseScores.Fetch(currentMasterWorldInfo.worldID, IN_WORLD_HIGHSCORE_COUNT, onScores);
	}
}
