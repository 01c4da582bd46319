/*
 * Assembles in code everything a round of the example world needs: a GameState wired to a spawn
 * manager, a camera, sun and horizon objects, the player ship, one pickup template per powerup
 * type, two clouds, water, a UI root with a hidden options screen, and a WorldDefinition with four
 * object definitions, one spawn event and four patterns. Build creates an instance and has
 * BuildScene fill its fields in an order where each object exists before it is assigned. Every
 * template hangs under one inactive "Prefabs" object. Chunks and SkyScores read private spawn
 * manager state through Field, so a caller can watch the round.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Builds in code the scene that the editor would hold: prefabs under an inactive parent, and
/// scene objects with their public fields set.
/// </summary>
public class ExampleScene
{
	public const string WORLD_ID = "example-world";
	/// <summary>
	/// Indices into world.ObjectDefinitions, matching the order in which BuildWorld adds them;
	/// Pattern and Placed pass them as classIdx.
	/// </summary>
	public const int TOWER = 0, BLOCK = 1, SPAWNER = 2, BEACON = 3;

	public GameState game;
	public WorldSpawnManager spawnManager;
	public NGUIManager ui;
	public WorldDefinition world;
	public GameObject player;
	public GameObject[] powerups;

	/// <summary>
	/// The inactive parent of every template. BuildScene creates it before any Prefab call, since
	/// Child needs a parent.
	/// </summary>
	GameObject mPrefabs;

	public static ExampleScene Build()
	{
		ExampleScene scene = new ExampleScene();
		scene.BuildScene();
		return scene;
	}

	void BuildScene()
	{
		mPrefabs = new GameObject("Prefabs");
		// Because this object is inactive, every template below it is inactive in the hierarchy.
		// As Unity does for inactive objects, the scripts' Awake and Update do not run on the
		// templates themselves.
		mPrefabs.SetActive(false);

		game = new GameObject("GameState").AddComponent<GameState>();
		spawnManager = new GameObject("WorldSpawnManager").AddComponent<WorldSpawnManager>();
		game.spawnManager = spawnManager;
		game.mPlayerStartPoint = new GameObject("PlayerStart");
		game.mGroundObject = new GameObject("Ground");
		game.mHorizonRoot = new GameObject("HorizonRoot");
		game.mHorizon = new GameObject("Horizon");
		game.mHorizon.transform.parent = game.mHorizonRoot.transform;
		game.introBuilding = new GameObject("IntroBuilding");
		game.sunPivot = new GameObject("SunPivot").AddComponent<SunPivot>();
		game.sunPivot.mSunLight = Child(game.sunPivot.gameObject, "Sun").AddComponent<Light>();
		new GameObject("Main Camera").AddComponent<Camera>();
		game.floatingTextPrefab = Prefab("SkyScoreText");
		game.floatingTextPrefab.AddComponent<TextMesh>();
		// This is the world id that Program posts scores under, and GetInWorldPlayerHighscores
		// fetches by this worldID.
		game.currentMasterWorldInfo = new MasterWorldInfo { worldID = WORLD_ID, hasLeaderboards = true };
		game.mStats.mUnlockedItems.Add(ItemID.Pickup_SpeedBoost);

		player = Prefab("PlayerShip");
		Player ship = player.AddComponent<Player>();
		player.AddComponent<SphereCollider>().radius = 30;
		player.AddComponent<AudioSource>();
		ship.mMagnetEffect = Child(player, "MagnetFX").AddComponent<ParticleSystem>();
		game.mPlayerPrefab = new Player[] { ship };

		BuildWorld();
		game.worldDef = world;

		Powerup.PowerupType[] types = (Powerup.PowerupType[])System.Enum.GetValues(typeof(Powerup.PowerupType));
		// One frequency per type, in enum order. The loop reads frequencies[i] for every value, so
		// the array needs at least as many entries as the enum has values.
		float[] frequencies = { 2, 1, 4, 1, 1, 1 };
		powerups = new GameObject[types.Length];
		spawnManager.mPowerupPrefabs = new PowerupPrefabInfo[types.Length];
		for (int i = 0; i < types.Length; ++i)
		{
			powerups[i] = Prefab("Pickup_" + types[i]);
			Powerup powerup = powerups[i].AddComponent<Powerup>();
			powerup.mType = types[i];
			powerup.mPickupSound = new AudioClip { name = "pickup_" + types[i] };
			powerup.mHitEffect = Prefab("HitFX_" + types[i]).AddComponent<ParticleSystem>();
			SphereCollider trigger = powerups[i].AddComponent<SphereCollider>();
			trigger.isTrigger = true;
			trigger.radius = 20;
			spawnManager.mPowerupPrefabs[i] = new PowerupPrefabInfo { Prefab = powerups[i], mFrequency = frequencies[i] };
		}
		// The prefab array is indexed here by enum value. That lines up with the loop's index as
		// long as the values run from zero in order.
		spawnManager.mPowerupPrefabs[(int)Powerup.PowerupType.PT_Pain].mMinStage = 1;
		spawnManager.mPowerupPrefabs[(int)Powerup.PowerupType.PT_Shield].mRequiredItemUnlock = ItemID.Ability_Magnet;

		spawnManager.mCloudPrefabs = new GameObject[2];
		for (int i = 0; i < 2; ++i)
		{
			spawnManager.mCloudPrefabs[i] = Prefab("Cloud" + i);
			spawnManager.mCloudPrefabs[i].AddComponent<Cloud>();
			spawnManager.mCloudPrefabs[i].AddComponent<Renderer>();
			spawnManager.mCloudPrefabs[i].AddComponent<PlaneShadow>();
		}
		spawnManager.mCloudBlendInMat = new Material { name = "CloudBlendIn" };
		spawnManager.mCloudMaterial = new Material { name = "Cloud" };
		spawnManager.mWaterPrefab = Prefab("Water");
		spawnManager.mWaterPrefab_Transparent = Prefab("WaterTransparent");
		spawnManager.mWhooshSoundPrefabObj = Prefab("Whoosh");
		spawnManager.mWhooshSoundPrefabObj.AddComponent<AudioSource>();
		spawnManager.mDefaultTimeBetweenStages = 8;
		spawnManager.mDefaultStageTime = 12;

		ui = new GameObject("UI").AddComponent<NGUIManager>();
		// The options screen starts inactive; OptionsScreen.EnableScreen activates it and fills
		// InputButtonList with one row per action.
		GameObject options = Child(ui.gameObject, "OptionsScreen");
		options.SetActive(false);
		ui.screen_Options = options.AddComponent<OptionsScreen>();
		ui.screen_Options.inputButtonList = Child(options, "InputButtonList");
	}

	/// <summary>
	/// Two building types, a pickup spawner and a beacon that a game event hangs under each
	/// spawner; four patterns, the second heading a sequence into the third.
	/// </summary>
	void BuildWorld()
	{
		world = new WorldDefinition();
		world.spawnClouds = true;
		world.playerDef = new PlayerDefinition { startSpeed = 2500, speedIncreasePerStage = 500, strafeSpeed = 10 };
		world.ObjectDefinitions.Add(Definition("Tower", Building("Tower", new Vector3(60, 300, 60))));
		world.ObjectDefinitions.Add(Definition("Block", Building("Block", new Vector3(150, 80, 150))));
		GameObject spawner = Prefab("PowerupSpawner");
		spawner.AddComponent<Powerup_RandomSpawner>();
		world.ObjectDefinitions.Add(Definition("PowerupSpawner", spawner));
		GameObject beacon = Prefab("Beacon");
		beacon.AddComponent<SpawnObjectScriptBase>();
		beacon.AddComponent<Renderer>();
		world.ObjectDefinitions.Add(Definition("Beacon", beacon));
		// BEACON is 3, the fourth definition added above, so noCollision is set on the Beacon
		// definition.
		world.ObjectDefinitions[BEACON].noCollision = true;

		GameEventGroup onSpawner = new GameEventGroup { spawnObjectID = "PowerupSpawner" };
		// When a PowerupSpawner spawns, GE_Spawn places a Beacon at offset y -40, parented to the
		// spawner so that it is recycled with it.
		onSpawner.events.Add(new GE_Spawn { spawnObjRef = new SpawnObjectRef { objectID = "Beacon" }, offset = new Vector3(0, -40, 0) });
		world.gameEvents.rootGroup.events.Add(onSpawner);

		// Spawners stand on the player's line (column 0), in neighbouring rows.
		world.patterns.mPatterns.Add(Pattern(0, 2, -1, TOWER, new[] { 4, 12, 52, 60 }, 8, new[] { 20, 21, 40 }));
		world.patterns.mPatterns.Add(Pattern(0, 1, 2, BLOCK, new[] { 6, 58 }, 10, new[] { 30, 31 }));
		world.patterns.mPatterns.Add(Pattern(-1, 1, -1, TOWER, new[] { 8, 56 }, 16, new[] { 16, 17 }));
		world.patterns.mPatterns.Add(Pattern(1, 1, -1, BLOCK, new[] { 5, 10, 54, 59 }, 12, new[] { 10, 11, 50 }));
	}

	/// <summary>
	/// Worked example for the first call: rows 0, 8, 16 and onward, while below
	/// mChunkSubgridSubdivisions, each get towers at columns 4, 12, 52 and 60. Spawners then go at
	/// rows 20, 21 and 40 of column 0. rowStep must be above zero or the row loop never ends.
	/// </summary>
	static ChunkSpawnPattern Pattern(int minStage, float frequency, int next, int building, int[] columns, int rowStep, int[] spawnerRows)
	{
		ChunkSpawnPattern pattern = new ChunkSpawnPattern { mMinStage = minStage, mStageFrequency = frequency, nextPatternIdx = next };
		for (int row = 0; row < WorldSpawnManager.mChunkSubgridSubdivisions; row += rowStep)
		{
			foreach (int column in columns)
				pattern.spawnObjects.Add(Placed(building, row, column));
		}
		foreach (int row in spawnerRows)
			pattern.spawnObjects.Add(Placed(SPAWNER, row, 0));
		return pattern;
	}

	public static SpawnObjectInfo Placed(int classIdx, int row, int column)
	{
		return new SpawnObjectInfo { classIdx = classIdx, gridIdx = WorldSpawnManager.GetSpaceIndex(row, column) };
	}

	/// <summary>
	/// An object definition with only an id and a prefab; GE_Spawn looks it up by this id through
	/// GetSpawnObjectIndex.
	/// </summary>
	static SpawnObjectInfo Definition(string id, GameObject prefab)
	{
		return new SpawnObjectInfo { id = id, prefab = prefab };
	}

	GameObject Building(string name, Vector3 size)
	{
		GameObject building = Prefab(name);
		building.layer = GameState.LAYER_BUILDINGS;
		building.AddComponent<SpawnObjectScriptBase>();
		building.AddComponent<Renderer>();
		building.AddComponent<Rigidbody>().isKinematic = true;
		BoxCollider box = building.AddComponent<BoxCollider>();
		box.size = size;
		// The box is raised by half its height so that its bottom rests on the origin: Tower's
		// height of 300 gives a centre at y 150 and a box from y 0 to 300.
		box.center = new Vector3(0, size.y / 2, 0);
		return building;
	}

	public GameObject Prefab(string name)
	{
		return Child(mPrefabs, name);
	}

	static GameObject Child(GameObject parent, string name)
	{
		GameObject child = new GameObject(name);
		child.transform.parent = parent.transform;
		return child;
	}

	public SpawnedChunk[] Chunks()
	{
		return Field<SpawnedChunk[]>("mChunks");
	}

	public List<FloatingScoreText> SkyScores()
	{
		return Field<List<FloatingScoreText>>("skyScoreData");
	}

	/// <summary>A private field of the spawn manager, read as a debugger would.</summary>
	public T Field<T>(string name)
	{
		// GetField returns null when no private instance field has this name, so a wrong name
		// fails on GetValue; a wrong T throws on the cast.
		return (T)typeof(WorldSpawnManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(spawnManager);
	}
}
