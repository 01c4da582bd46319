using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Parse;

public class WorldSpawnManager : MonoBehaviour
{
	/// <summary>
	/// Copy of the disable queue's length, refreshed after each ProcessDisableStack call.
	/// </summary>
	public int numPendingDisables;
    /// <summary>
    /// Objects already marked recycled whose deactivation is postponed. PostPlayerUpdate drains at
    /// most four per frame and a non-exiting CleanupWorld drains all of them; each entry's recycled
    /// flag is checked again, so an object handed back out of its bucket before its turn stays
    /// active.
    /// </summary>
    private readonly Queue<SpawnObjectScriptBase> toBeDisabled = new Queue<SpawnObjectScriptBase>(300);
    /// <summary>
    /// Blanket designations for recycled objects
    /// </summary>
	public static string TAG_BUILDINGS = "buildings";
	public static string TAG_DELETE_ME = "delete_me";
	public static string TAG_RECYCLED_POWERUP = "recycled_powerups";
	public static string TAG_ACTIVE_POWERUP = "spawned_powerups";
			
	/// <summary>
	/// Rows whose start lies more than this many units ahead of the player's x are held back by
	/// UpdateChunkSpawning.
	/// </summary>
	public float mBuildingSpawnDistance = 15000;

    /// <summary>
    /// Objects registered through AddRoundCleanupObj. CleanupWorld recycles or destroys them, and
    /// TeleportEverythingToOrigin moves the active root-level ones.
    /// </summary>
    private List<GameObject> mRoundCleanupObjects = new List<GameObject> ( 30 );
	/// <summary>
	/// Cells per chunk side. Row r of a chunk covers the flat cell indices 64r to 64r+63, which is
	/// how SpawnRowFromPattern bounds a row.
	/// </summary>
	public static int mChunkSubgridSubdivisions = 64;
    public int mMaxBuildingsPerChunk = 75;
	public int mStartBuildingsPerChunk = 25;
	public float mStartDifficulty = 0.3f;
	public float mDifficultyIncreasePerStage = 0.05f;
	public float mMaxDifficultySpread = 25.0f;
	
	/// <summary>
	/// Length of mChunks. It is also the multiplier in PreSpawnBuildingBuckets: each class gets its
	/// largest per-pattern count times 12 pooled instances.
	/// </summary>
	public static int NUM_CHUNKS = 12;
	public static int irrelevantMovingObjs = 0;
	/// <summary>
	/// StartRound builds this array with a single entry and sets stageCacheIndex to 0, so reads
	/// through either stageCacheIndex or a literal 0 reach the same stage.
	/// </summary>
	private WorldStage[] stageCaches;
	private int stageCacheIndex;
	
	/// <summary>
	/// Out-of-sight point where pooled clouds, effects and buildings are created.
	/// PreSpawnBuildingBuckets offsets each new building by 300 units of height per pooled count
	/// and 1000 units of z per class.
	/// </summary>
	public static Vector3 RECYCLE_LOC = new Vector3 ( -10000, 0, -10000 );
	
	[NonSerialized] public WorldDefinition worldDef;
	
	private float mTotalPatterns = 0;
	public GameObject mFootprintDebugPrefab;
	public bool bDrawDebugBuildingFootprints = false;
    
	/// <summary>
	/// One stack of inactive instances per entry of worldDef.ObjectDefinitions, indexed by
	/// classIdx. GetBuildingFromBucket pops from it and RecycleBuildingIntoBucket pushes onto it.
	/// </summary>
	BuildingPool[] mBuildingPoolBuckets;

	private int subGridSubdiv;
	/// <summary>
	/// Cell width, GridSize()/64, set in StartRound.
	/// </summary>
	private float subGridWidth;
	/// <summary>
	/// Keys are the class indices referenced by GE_Spawn events anywhere in the world's event tree.
	/// PreSpawnBuildingBuckets only checks whether a key is present and then adds 20 extra pooled
	/// instances for that class.
	/// </summary>
	Dictionary<int, int> extraSpawnAmounts;

    #region Obstacle Logic

    public PowerupPrefabInfo[] mPowerupPrefabs;
	public float mPowerupSpawnDistance = 35000;
	public float mPowerupDistanceFrequency = 5000;
	private float DistanceSincePowerupSpawn = 0;
	/// <summary>
	/// Player distance at which each powerup prefab last spawned. ValidatePrefabSpawnChoice reads
	/// it, and a prefab with no entry counts as never spawned.
	/// </summary>
	private Dictionary<GameObject, float> mPerPowerupTypeDistanceSpawned = new Dictionary<GameObject, float> ();
    /// <summary>
    /// 1 normally, 2 with Ability_Magnet and 4 with Ability_Magnet2, as set by
    /// CalculatePowerupScale.
    /// </summary>
    public static float powerupScale = 1f;

	public GameObject mWaterPrefab;
	public GameObject mWaterPrefab_Transparent;
	private GameObject mWaterObj;

	/// <summary>
	/// One queue per Powerup.PowerupType, indexed by the enum's integer value. A slot stays null
	/// when no prefab of that type has a hit effect.
	/// </summary>
	private static Queue<UnityEngine.ParticleSystem>[] mPowerupEffectPools;
	/// <summary>
	/// Graphics shader level captured in StartRound. SetupShadowComponent only enables plane
	/// shadows at level 30 or above.
	/// </summary>
	private int ShaderModel;
    private int[] PowerupPrefabIndices;
    public bool playerShipChanged;
	#endregion


    #region Clouds Logic
    public GameObject[] mCloudPrefabs;
	public Material mCloudBlendInMat;
	public Material mCloudMaterial;
	private Color mCloudColor = Color.white;
    /// <summary>
    /// Probability that a due cloud actually spawns. AdvanceStage sets it once per stage.
    /// </summary>
    private float mCloudDensity = 1.0f;
    private bool mSpawnCloudsThisRound = false;
    
    private float DistanceSinceCloudSpawn = 0;
    /// <summary>
    /// Inactive clouds ready for reuse. The second queue holds spawned clouds oldest first, so
    /// UpdateClouds can recycle from the front.
    /// </summary>
    private Queue<Cloud> mCloudPool = new Queue<Cloud> ( 20 );
    private Queue<Cloud> mActiveClouds = new Queue<Cloud> ( 20 );
	#endregion
	
	/// <summary>
	/// Pool of fly-by sound objects. CreateWhizByObjects fills it with 10, and it grows when
	/// GetWhizByObj has to instantiate extra ones that are later pushed back.
	/// </summary>
	public Stack<GameObject> WhizbyObjects = new Stack<GameObject>();
	public GameObject mWhooshSoundPrefabObj;
    
    public Material mDebugMaterial;
    public Material mDebugMaterial2;
    
    /// <summary>
    /// Starts far from any real cell so the first UpdatePlayerSquare sees a chunk change.
    /// StartRound sets it to −30 for the same reason.
    /// </summary>
    private int mPlayerGridX = -100;
    private int mPlayerGridY = -100;
	
	/// <summary>
	/// −1 means no round is running, which makes Update skip all per-frame work.
	/// </summary>
	private int currentStage = -1;
	
	/// <summary>
	/// Sum of the x distance removed from the scene by TeleportEverythingToOrigin.
	/// </summary>
	private double teleportedDistanceTotal = 0.0F;

	private GameObject mGroundPrefab;
	private Player mPlayer;

	public float mDefaultTimeBetweenStages;
	public float mDefaultStageTime;

	private SpawnedChunk[] mChunks;
	/// <summary>
	/// Incremented each time SpawnChunk assigns a pattern and stored on the chunk as its
	/// spawnChunkID.
	/// </summary>
	private int globalSpawnChunkID;

	private int currentStageNumBlocks;
	/// <summary>
	/// Blocks left before the stage ends, buffer blocks included. The progress counter starts at
	/// minus the buffer, so it reaches 0 where pattern chunks may begin; for example, a buffer of 2
	/// and a stage of 10 give remaining 12 and progress −2.
	/// </summary>
	private int currentStageGridRemaining;
	private int currentStageGridProgress;

	private GameObject mShadowPlaneObj;

	/// <summary>
	/// Shared list reused by each teleport so the per-teleport collection does not allocate.
	/// </summary>
	private static List<Transform> teleportListHelper = new List<Transform>(100);

	/// <summary>
	/// Flattens a subgrid row and column into a single index, with mChunkSubgridSubdivisions columns per row.
	/// </summary>
	public static int GetSpaceIndex( int row, int col )
	{
		// Example: row 2, column 5 gives 2*64+5 = 133.
		int dimStep = mChunkSubgridSubdivisions;
		return row*dimStep+col;
	}
	
	public Player player {
		
		get { return mPlayer; }
		set { mPlayer = value; }
	}
	
	public float GridSize()
	{
		// Side length of one chunk in world units. Every chunk coordinate in this class is a
		// position divided by this value and floored.
		return SpawnPatternUtils.mGridSize;
	}
	
	public int CurrentStage()
	{
		return currentStage;
	}
	
	public void OverrideStage( int num )
	{
		currentStage = num;
	}
	
	public int GetStageGridProgress()
	{
		return currentStageGridProgress;
	}
	
	public int GetStageGridRemaining()
	{
		return currentStageGridRemaining;
	}
	
	public float GetGridSubdivSize()
	{
		return subGridWidth;
	}
	
	public void AddRoundCleanupObj( GameObject obj )
	{
        mRoundCleanupObjects.Add(obj);
	}
	
	/// <summary>
	/// Padding in world units added around the player's sweep when building
	/// mPotentialCollisionRect.
	/// </summary>
	private const float MAX_BUILDING_SIZE = 100;
	
	public static void StaticInit()
	{
	}
	
	void Update()
	{
		// A zero time step, such as a paused frame, skips the update so no distances or spawns
		// advance.
		if(currentStage > -1 && Time.deltaTime > 0)
		{
			PostPlayerUpdate();
		}
	}
	
	public void PostPlayerUpdate()
	{
		if(GameState.Instance().mCurrentState == CurrentGameState.GS_EditMode)
		{
			return;
		}
		
		// The shadow plane that SetupShadowComponent projects onto follows the player at ground
		// height.
		mShadowPlaneObj.transform.position = 
			new Vector3(
				mPlayer.transform.position.x, 
				0.0f, 
				mPlayer.transform.position.z);
		// Skipped while SpawnChunks is running, so chunk bookkeeping is not re-entered.
		if(mPlayer && !spawningChunks)
		{
			UpdatePlayerSquare();
		}

		// Spreads the cost of deactivating recycled objects over frames.
		const int maxNumDisables = 4;
		ProcessDisableStack(maxNumDisables);

		Vector3 playerPos = mPlayer.transform.position;
		// The rect uses z for its x axis and x for its y axis, spanning the player's position and
		// the spot 0.1 s ahead, padded by 100 on each side. Example: player at x 1000, z 50, with
		// desired velocity (2000,0,0): dest x 1200, so the rect is x −50, y 900, width 200, height
		// 400.
		Vector3 playerDestPos = playerPos + mPlayer.mDesiredVelocity * 0.1f;
		float xExtent = playerDestPos.x - playerPos.x + 2.0f*MAX_BUILDING_SIZE;
		mPotentialCollisionRect = new Rect(
			Mathf.Min(playerPos.z,playerDestPos.z) - MAX_BUILDING_SIZE,
			playerPos.x - MAX_BUILDING_SIZE,
			Mathf.Abs(playerDestPos.z - playerPos.z) + 2.0F*MAX_BUILDING_SIZE,
			xExtent);
						  
        // Both spawn timers are measured in distance travelled. UpdateClouds resets the cloud
        // distance when it spawns.
        DistanceSinceCloudSpawn += (float)mPlayer.LastFrameDist();
        DistanceSincePowerupSpawn += (float)mPlayer.LastFrameDist();
        
        UpdateClouds();

		// Two vertical planes meet 10 units behind the player, with normals (0.7,0,0.7) and
		// (0.7,0,−0.7), forming a wedge that opens toward +x. Unity normalizes plane normals, so
		// GetDistanceToPoint returns true distances.
		Vector3 behindPlayer = mPlayer.transform.position + new Vector3(-10.0F, 0, 0);
		Vector3 leftPlaneNormal = new Vector3(0.7F, 0, 0.7F);
		Vector3 rightPlaneNormal = new Vector3(0.7F, 0, -0.7F);
		playerLeftVisPlane = new Plane(leftPlaneNormal, behindPlayer);
		playerRightVisPlane = new Plane(rightPlaneNormal, behindPlayer);
		
		MovementManager.UpdateAll();
		
		if(mWaterObj)
		{
			Vector3 pos = mPlayer.transform.position;
			pos.y = 0;
            mWaterObj.transform.position = pos;
		}
	}

    private Plane playerLeftVisPlane;
    private Plane playerRightVisPlane;
    private Rect mPotentialCollisionRect;
    
    /// <summary>
    /// Returns false when the point lies more than checkRadius behind either wedge plane. Example:
    /// player at the origin and a point at x −20, z 0: its distance to the left plane is about
    /// −7.1, so with a radius of 5 the result is false.
    /// </summary>
    public bool ObjectIsRelevantToPlayer( Vector3 objPos, float checkRadius )
	{
		if(playerLeftVisPlane.GetDistanceToPoint(objPos) < -checkRadius)
		{
			return false;
		}
        if(playerRightVisPlane.GetDistanceToPoint(objPos) < -checkRadius)
		{
			return false;
		}
        return true;
	}
    
    /// <summary>
    /// Despite the name this is a first-in, first-out queue.
    /// </summary>
    public void AddToDisableStack( SpawnObjectScriptBase obj )
    {
		toBeDisabled.Enqueue(obj);
    } 
    
	void ProcessDisableStack( int maxToDisable )
	{
        // Takes whichever is smaller: the queue length or the limit.
        int numToDisable = (toBeDisabled.Count < maxToDisable) ? toBeDisabled.Count : maxToDisable;
		for( int i = 0; i < numToDisable; ++i )
		{
            SpawnObjectScriptBase obj = toBeDisabled.Dequeue();
			// Null entries and objects taken back out of a bucket since they were queued are
			// dropped without being disabled.
			if( obj != null && obj.recycled )
			{
				EnableSpawnableObject(obj, false);
			}
		}
		
		numPendingDisables = toBeDisabled.Count;
	}
	
	/// <summary>
	/// With exitingMode true this tears everything down: the player, the chunk buildings, the
	/// bucket contents, the cloud, effect and sound pools, and the water. With false, objects are
	/// recycled into their pools so the next round on the same world can reuse them.
	/// </summary>
	public void CleanupWorld( bool exitingMode )
	{
		if(mPlayer)
		{
			mPlayer.CleanupRound();

			if(exitingMode)
			{
				GameObject.DestroyImmediate(mPlayer.gameObject);
			}
		}
		
		// Passing exitingMode makes the exiting path destroy chunk buildings and empty all
		// buckets. The other path recycles them into buckets at once, with no deferred disable.
		CleanupAllStages(exitingMode);
		
		// Active clouds go back to mCloudPool first so the exiting branch below can destroy every
		// cloud from that single pool.
		RecycleAllClouds ( );
		
		// Stops every coroutine this component started, including pre-spawning, cloud fades,
		// fly-by sounds, effect recycling and the score fetch.
		StopAllCoroutines();
		
		if(exitingMode)
		{
			while(mCloudPool.Count > 0)
			{
				Cloud c = mCloudPool.Dequeue();
				Destroy(c.gameObject);
			}
			
			toBeDisabled.Clear();
			Powerup.ResetAllPowerupsList();
			CleanupAllInWorldScoreData();
		}
		else
		{
			InitializeInWorldScores();
			// Drains the whole queue, so no object recycled in the last round stays visible into
			// the next.
			ProcessDisableStack(toBeDisabled.Count);
		}

		for( int i = 0; i < mRoundCleanupObjects.Count; ++i )
		{
            if (mRoundCleanupObjects[i])
            {
                SpawnObjectScriptBase cleanSSB = mRoundCleanupObjects[i].GetComponent<SpawnObjectScriptBase>();

                // Only objects that belong to a known class and are not already in a bucket are
                // recycled, so nothing is pushed twice here.
                if ((cleanSSB) && (cleanSSB.classIdx != -1) && (!cleanSSB.recycled))
                {
                    RecycleBuildingIntoBucket(cleanSSB, cleanSSB.classIdx, true, false);
                }

                // Objects without a pool script cannot be recycled, so they are destroyed even
                // when the world is being kept.
                if ((exitingMode) || (cleanSSB == null))
                {
                    GameObject.Destroy(mRoundCleanupObjects[i]);
                }
            }
		}
		
		mRoundCleanupObjects.Clear ();
		
		if(exitingMode)
		{
			Powerup_RandomSpawner.DestroyPools();
			DestroyPowerupFXPools();
			
			// Runs after all destroys so the freed assets and memory can be reclaimed.
			Resources.UnloadUnusedAssets();
			System.GC.Collect();

			if(mWaterObj)
			{
				GameObject.Destroy(mWaterObj);
			}
			
			while(WhizbyObjects.Count > 0)
			{
				GameObject.Destroy(WhizbyObjects.Pop());
			}
		}
	}

    /// <summary>
    /// Always uses prefab slot 0. Any existing player is destroyed before the new one is created at
    /// the start point and initialised from the world's player definition.
    /// </summary>
    public void InitializePlayer( WorldDefinition worldDef )
    {
		int playerIndex = 0;

        if (mPlayer != null)
        {
            GameObject.Destroy(mPlayer.gameObject);
        }
        GameObject playerObj = GameState.Instance().mPlayerPrefab[playerIndex].gameObject;

        mPlayer = ((GameObject)GameObject.Instantiate(playerObj, GameState.Instance().mPlayerStartPoint.transform.position, Quaternion.identity)).GetComponent<Player>();
        mPlayer.name = "Player";
        mPlayer.InitGameMode(worldDef.playerDef);
    }

    /// <summary>
    /// Runs on the first StartRound for a given world definition. It relies on the worldDef field,
    /// which StartRound assigns first, for InitClouds. Chunk records are created unspawned and the
    /// buckets empty; PreSpawnBuildingBuckets fills the buckets later.
    /// </summary>
    public void SpawnObjectsForWorld(WorldDefinition worldDef)
	{
        InitClouds();
        InitPowerupFX();
        InitializePlayer(worldDef);

        if (!mPlayer)
		{
			Debug.LogError("Couldn't spawn player!");
            return;
		}
		
        {
	    	GameObject horizon = GameState.Instance().mHorizon;
	    	if(horizon)
			{
		    	horizon.SetActive(worldDef.showHorizon);
			}
	    	CreateWhizByObjects();
        }

		{
	        bool showWater = worldDef.groundIsWater;
	        // Water takes precedence: the ground object is shown only when the ground is not water
	        // and the world asks for it.
	        bool showGround = !showWater && worldDef.showGround;
	        GameState.Instance().mGroundObject.SetActive(showGround);
	        
	        if (showWater)
	        {
	            // Worlds with baked reflections get the transparent water prefab.
	            if (worldDef.hasBakedReflections)
	            {
	                mWaterObj = (GameObject)GameObject.Instantiate(mWaterPrefab_Transparent);
	            }
	            else
	            {
	                mWaterObj = (GameObject)GameObject.Instantiate(mWaterPrefab);
	            }
	        }
		}

        mChunks = new SpawnedChunk[NUM_CHUNKS];
	    for( int i = 0; i < NUM_CHUNKS; ++i )
	    {
	    	SpawnedChunk chunk = new SpawnedChunk();
	        // An off-grid x keeps the fresh record from matching any real cell before it is first
	        // spawned.
	        chunk.gridX = -100;
	        chunk.activeBuildings = new BuildingPool();
	        chunk.activeBuildings.mPool = new Stack<SpawnObjectScriptBase>(175);
	        mChunks[i] = chunk;
	    }
	    
		int numBuildingDefs = worldDef.ObjectDefinitions.Count;
		mBuildingPoolBuckets = new BuildingPool[numBuildingDefs];
        for( int i = 0; i < numBuildingDefs; ++i )
        {
        	mBuildingPoolBuckets[i] = new BuildingPool();
        }
        
        {
	    	// Depth-first walk of the event tree using an explicit stack. Every node's children
	    	// are pushed whatever its type. Only nodes whose exact runtime type is GE_Spawn are
	    	// counted, so subclasses of GE_Spawn are not.
	    	GameEventGroup rootEventGroup = worldDef.gameEvents.rootGroup;
	        Stack<GameEventBase> todoEvents = new Stack<GameEventBase>();
	        todoEvents.Push(rootEventGroup);
	        extraSpawnAmounts = new Dictionary<int, int>();
			while (todoEvents.Count > 0)
			{
				GameEventBase curev = todoEvents.Pop();
				if (curev.GetType() == typeof(GE_Spawn))
				{
					GE_Spawn spawnEvent = curev as GE_Spawn;
	                int spawnedClassIndex = worldDef.GetSpawnObjectIndex(spawnEvent.spawnObjRef.objectID);
	                // References to unknown object IDs return a negative index and are logged
	                // instead of counted.
	                if (spawnedClassIndex >= 0)
	                {
	                	if (extraSpawnAmounts.ContainsKey(spawnedClassIndex))
	                	{
	                    	extraSpawnAmounts[spawnedClassIndex]++;
	                	}
						else
						{
	                    	extraSpawnAmounts.Add(spawnedClassIndex, 1);
						}
	                }
	                else
	                {
	                    Debug.LogWarning(
	                        "GE_Spawn event referenced invalid object class: " + spawnEvent.spawnObjRef.objectID);
	                }
				}
						
				List<GameEventBase> children = curev.GetChildrenEvents();
				if (children != null)
				{
					for (int j = 0; j < children.Count; ++j)
					{
						todoEvents.Push(children[j]);
					}
				}
			}
	        
	    }

        #region Leaderboards

        InitializeInWorldScores();

        #endregion
    }

    /// <summary>
    /// Only worlds with leaderboards fetch scores. Old score texts are destroyed before the fetch
    /// starts, and the callback creates floating text only for scores above 5000.
    /// </summary>
    private void InitializeInWorldScores()
    {
        //only tell the game state about the scores if the current world has in-world highscores
		if(GameState.Instance().currentMasterWorldInfo.hasLeaderboards)
		{
	        CleanupAllInWorldScoreData();
	
	        StartCoroutine(GameState.Instance().GetInWorldPlayerHighscores((scoreData) =>
	        {
	            for (int i = 0; i < scoreData.Count; i++)
	            {
	                if (scoreData[i].score > 5000)
	                {
	                    GameObject floatingTextObj = (GameObject)Instantiate(GameState.Instance().floatingTextPrefab, Vector3.zero, Quaternion.identity);
	                    FloatingScoreText floatingScoreText = floatingTextObj.AddComponent<FloatingScoreText>();
	                    skyScoreData.Add(floatingScoreText);
	                    floatingScoreText.Initialize(scoreData[i]);
	                }
	            }
	        }));
		}
    }

    private List<FloatingScoreText> skyScoreData = new List<FloatingScoreText>();

    /// <summary>
    /// Destroys the text objects that still exist and then empties the list.
    /// </summary>
    private void CleanupAllInWorldScoreData()
    {
        for (int i = 0; i < skyScoreData.Count; i++)
        {
            if (skyScoreData[i] && skyScoreData[i].gameObject)
                Destroy(skyScoreData[i].gameObject);
        }
        skyScoreData.Clear();
    }

	/// <summary>
	/// firstTime compares the definition by reference. A new definition builds the world objects;
	/// the same one cleans up the last round without destroying and reuses the pools. The player is
	/// rebuilt only when playerShipChanged is set. Stage state is then reset, the first stage is
	/// pre-spawned and entered, and the grid counters are overwritten with the lead-in stageOffset.
	/// </summary>
	public void StartRound( WorldDefinition WorldDef )
	{
		if( Debug.isDebugBuild )
		{
			Debug.Log("WorldSpawnManager.StartRound()");
		}
		bool firstTime = (worldDef != WorldDef);
		worldDef = WorldDef;

		nextSpawnChunkIdx = 0;
        ShaderModel = SystemInfo.graphicsShaderLevel;
		// For example, a GridSize of 6400 would give cells 100 units wide.
		subGridWidth = GridSize()/mChunkSubgridSubdivisions;
		mCloudColor = Color.white;
		if(!mShadowPlaneObj)
			mShadowPlaneObj = new GameObject();
		
		// The stage cache is rebuilt every round, so its pre-spawned flag starts false and the
		// pre-spawn below always runs.
		stageCaches = new WorldStage[1];
		for(int i = 0; i < 1; ++i)
		{
			WorldStage newStage = new WorldStage();
			stageCaches[i] = newStage;
		}
		
		stageCacheIndex = 0;

		if(!firstTime)
		{
			CleanupWorld(false);
		}
		
		if(firstTime)
		{
			SpawnObjectsForWorld(WorldDef);
		}
		else if(playerShipChanged)
		{
			InitializePlayer(WorldDef);
			playerShipChanged = false;
		}
		
		currentStage = -1;
		
		GameEnvironmentOverride overrideParms = GameState.Instance().overrideParms;
	    // By default three lead-in blocks pass before patterns appear. With an override start
	    // stage, the lead-in becomes the blocks needed for mDefaultTimeBetweenStages when
	    // returning from a portal world, and 7 otherwise.
	    int stageOffset = 3;
	    if (overrideParms != null && overrideParms.startStageIndex > -1)
	    {
	        if (Debug.isDebugBuild)
	        {
	            Debug.Log("Doing some special grid offset logic based on overrideParms...");
	        }
	        // One less than the requested stage because AdvanceStage(true) below increments it.
	        currentStage = overrideParms.startStageIndex - 1;
	        
	        if (GameState.Instance().returningFromPortalWorld)
	        {
		        stageOffset = CalcBlocksForMinTime(mDefaultTimeBetweenStages);
		    }
	        else
	        {
		        stageOffset += 4;
	        }
	    }

        mPlayer.StartRound(GameState.Instance().roundStats, worldDef.playerDef);

		// Seeding from the date makes pattern choices the same for every round started with the
		// same seed.
		int gridSeed = GameState.Instance().GetDateSeed();
		GameRandom.Init(gridSeed);

        // With delayed false, PreSpawnBuildingBuckets has no yield before its final one, so all
        // pooled objects exist and the stage is flagged pre-spawned before StartCoroutine returns.
        PreSpawnBuildingsForStage(currentStage + 1, false);

		// The intro building is shown only when no start stage override was applied.
		bool showIntroBuilding = (currentStage == -1);
		GameObject introBuilding = GameState.Instance().introBuilding;
		if(introBuilding)
		{
			introBuilding.SetActive(showIntroBuilding);
		}

		// The first stage skips the region-cleared check, and the stage is already pre-spawned, so
		// no second pre-spawn starts.
		AdvanceStage(true);
		// Replaces the buffer AdvanceStage computed with stageOffset. For example, 20 stage blocks
		// and an offset of 3 give 23 remaining and progress −3.
		currentStageGridRemaining = (currentStageNumBlocks + stageOffset);
		currentStageGridProgress = -stageOffset;
		
		// Forces UpdatePlayerSquare to treat the player's cell as new so chunks spawn immediately.
		mPlayerGridX = -30;
		mPlayerGridY = 0;
		UpdatePlayerSquare();
		
		DistanceSinceCloudSpawn = 0;
		DistanceSincePowerupSpawn = 0;
		
		Powerup_RandomSpawner.ResetRound( this );

        UserWorldPortal.ResetRound();
		
		MovementManager.Cleanup();
	}
	
	/// <summary>
	/// Blocks = ceil(speed / GridSize × time). Example: speed 2500, GridSize 5000 and 3 seconds
	/// give ceil(1.5) = 2.
	/// </summary>
	private int CalcBlocksForMinTime( float minTime )
	{
		float currSpeed = mPlayer.CurrentStageSpeed();
		float blocksPerSecond = currSpeed * (1.0F/GridSize());
		int requiredNumBlocks = (int)Mathf.Ceil(blocksPerSecond * minTime);
		return requiredNumBlocks;
	}
	
    public bool GetPositionGridPointAndChunk(Vector3 pos, out int gridX, out int gridY, out int outChunkIdx)
    {
		// Floor division maps negative positions to negative cells; x = −1 gives cell −1, not 0.
		gridX = (int)Mathf.Floor(pos.x / GridSize());
		gridY = (int)Mathf.Floor(pos.z / GridSize());

		// Returns the first record whose stored coordinates match. Only coordinates are compared,
		// not the spawned flag.
		for(int i = 0; i < mChunks.Length; ++i)
		{
			if(mChunks[i].gridX == gridX && mChunks[i].gridY == gridY)
			{
				outChunkIdx = i;
				return true;
			}
		}
		
		outChunkIdx = -1;
		return false;
	}
	
	/// <summary>
	/// Cell coordinates come from truncating the offset from the chunk's corner. Example: chunk
	/// corner at x 12800, position x 13050, cell width 100 gives column 2. Positions outside the
	/// chunk give indices outside 0 to 63, and the method returns true in every case.
	/// </summary>
	public bool GetNearestSubgridIndexWithinChunk( int chunkIndex, Vector3 position, out GridPoint outPoint )
	{
		Vector2 chunkOrigin = new Vector2( mChunks[chunkIndex].gridX*GridSize(), mChunks[chunkIndex].gridY*GridSize() );
		outPoint = new GridPoint(
			(int)((position.x - chunkOrigin.x)/subGridWidth),
			(int)((position.z - chunkOrigin.y)/subGridWidth));
		return true;
	}
	
	private void UpdatePlayerSquare()
	{
		Vector3 playerPos = mPlayer.transform.position;
		int oldX = mPlayerGridX;
		int oldY = mPlayerGridY;
				
		int nowGridX = (int)Mathf.Floor(playerPos.x / GridSize());
		int nowGridY = (int)Mathf.Floor(playerPos.z / GridSize());
		// The column is clamped so it never drops below −1.
		nowGridX = Mathf.Max(nowGridX, -1);
		mPlayerGridX = nowGridX;
		mPlayerGridY = nowGridY;
		
		// are we in a new chunk?
		bool newChunk = (oldX != mPlayerGridX || oldY != mPlayerGridY);
		
		// Only a move to a higher column during play counts as forward progress. Sideways and
		// backward moves change chunks without touching the stage counters.
		bool isPlayerMovingForward = (newChunk && (mPlayerGridX > oldX) && (GameState.Instance().mCurrentState == CurrentGameState.GS_Playing));
        
        // The shift to the origin happens when progress is −4 just before this step's increment,
        // and only from the second stage on. After it, mPlayerGridX has been reduced, so
        // CleanupChunks frees chunk records whose coordinates now fall outside the shifted range.
        if (isPlayerMovingForward && 
            this.currentStageGridProgress == -4 &&
            currentStage > 0)
        {
            TeleportEverythingToOrigin();
        }

		if (newChunk)
		{
			// Out-of-range chunks are freed before SpawnChunks, so their records are available as
			// free slots.
			CleanupChunks();
			if(isPlayerMovingForward)
			{
				currentStageGridRemaining--;
				currentStageGridProgress++;
				
				// The stage advances when remaining blocks reach 0, unless the length override is
				// −1, which keeps one stage running.
				if(currentStageGridRemaining == 0 &&
				   worldDef.stageLengthOverride != -1)
				{
					AdvanceStage();
				}
			}
			
			SpawnChunks();
		}	
        
		// Runs whether or not the cell changed, so rows keep streaming in as the player moves
		// within a chunk.
		UpdateChunkSpawning();
	}
	
	/// <summary>
	/// Except for the first stage, GameState can veto the advance. In that case nothing changes,
	/// including the stage counters.
	/// </summary>
	private void AdvanceStage( bool firstStage = false )
	{
		if( (!firstStage) &&
			!GameState.Instance().RegionClearedShouldContinue() )
		{
			return;
		}
		
		currentStage++;
		
		if( !firstStage )
		{
			// Clearing the flag makes the block below choose new patterns and pre-spawn for the
			// new stage.
			stageCaches[stageCacheIndex].bPreSpawned = false;
		}
		
		// Adding the stage number gives each stage its own reproducible random sequence for the
		// day.
		int gridSeed = GameState.Instance().GetDateSeed() + currentStage;
		GameRandom.Init(gridSeed);
		
		if(worldDef.spawnClouds || worldDef.alwaysSpawnClouds)
		{
			mSpawnCloudsThisRound = true;
			// Clouds are at full density when alwaysSpawnClouds is set; otherwise, from stage 2
			// on, each stage has a 50% chance of full density and gets 10% of it otherwise.
			// Example: cloudDensity 0.8 gives 0.8 or 0.08.
			if(worldDef.alwaysSpawnClouds || ((currentStage > 1) && (GameRandom.Range(0.0F, 1.0F) > 0.5f)))
			{
				mCloudDensity = 1.0f*Mathf.Clamp(worldDef.cloudDensity, 0.0f, 1.0f);
			}
			else
			{
				mCloudDensity = 0.1f*Mathf.Clamp(worldDef.cloudDensity, 0.0f, 1.0f);
			}
		}
		else
		{
			mSpawnCloudsThisRound = false;
		}
		
		WorldStage spawningStage = stageCaches[stageCacheIndex];
		if (!spawningStage.IsPreSpawned())
		{
			// A delayed pre-spawn yields a frame after each batch of at least 3 complexity,
			// spreading instantiation across frames during play.
			PreSpawnBuildingsForStage(currentStage, true);
		}

        if (mPlayer)
		{
			mPlayer.AdvanceToStage(currentStage);
		}
		
		// Length comes from the time-based block count. Any nonzero override replaces it, and a
		// negative override forces −1.
		currentStageNumBlocks = CalcBlocksForMinTime(mDefaultStageTime);

		if (worldDef.stageLengthOverride != 0)
		{
			currentStageNumBlocks = worldDef.stageLengthOverride;
		}
		
		if(worldDef.stageLengthOverride < 0)
		{
			currentStageNumBlocks = -1;
		}
		
		int requireBufferBlocks = CalcBlocksForMinTime(mDefaultTimeBetweenStages);
		
		// Progress starts at minus the buffer, so SpawnChunk allows patterns only once the player
		// is past the buffer blocks.
		currentStageGridRemaining = (currentStageNumBlocks + requireBufferBlocks);
		currentStageGridProgress = -(requireBufferBlocks);
	}
		
	/// <summary>
	/// Recycles the buildings of every spawned chunk that fell out of range, deferring their
	/// deactivation through the disable queue.
	/// </summary>
	private void CleanupChunks()
	{
	    if (mChunks == null)
		{
			Debug.LogError("Chunks was NULL in cleanupChunks");
			return;
		}

	    for( int i = 0; i < NUM_CHUNKS; ++i )
	    {
	        SpawnedChunk chunk = mChunks[i];
		    if( chunk.spawned == true &&
				GridChunkIsInRange(mChunks[i].gridX, mChunks[i].gridY) == false )
			{
		        BuildingPool pool = chunk.activeBuildings;
				while (pool.mPool.Count > 0)
				{
                    SpawnObjectScriptBase poolObj = pool.mPool.Pop();
                    // Entries recycled elsewhere since they were spawned have spawnedChunkIdx −1
                    // or another chunk's index. They are only removed from this list, not recycled
                    // a second time.
                    if (poolObj.spawnedChunkIdx == i)
					{
                        if (poolObj.classIdx != -1)
                        {
                            RecycleBuildingIntoBucket(poolObj, poolObj.classIdx, true, true);
                        }
                        else
                        {
                            if (Debug.isDebugBuild)
                            {
                                Debug.LogWarning("Couldn't recycle building from active chunk pool");
                            }
                        }
                    }
				}
				
				mChunks[i].spawned = false;
			}
		}
	}
	
	/// <summary>
	/// With destroyBuildings true, chunk buildings are broadcast as recycled and destroyed, and
	/// CleanupStage empties every bucket. With false, they are pushed back into buckets and
	/// disabled at once, and the stage is flagged for re-pre-spawning. Both paths reset every chunk
	/// record to an unspawned, off-grid state.
	/// </summary>
	private void CleanupAllStages(bool destroyBuildings = true)
	{
		if(mChunks != null)
		{
			foreach(SpawnedChunk chunk in mChunks)
			{
				if(chunk == null)
				{
					Debug.Log("Chunk was null!");
					continue;
				}
				
		        BuildingPool pool = chunk.activeBuildings;
				if(destroyBuildings)
				{
					while (pool.mPool.Count > 0)
					{
		                SpawnObjectScriptBase poolObj = pool.mPool.Pop();
		                poolObj.BroadcastRecycledIntoPool();
						GameObject.Destroy(poolObj.gameObject);
					}
				}
				else
				{
					while (pool.mPool.Count > 0)
					{
		                SpawnObjectScriptBase poolObj = pool.mPool.Pop();
						RecycleBuildingIntoBucket(poolObj, poolObj.classIdx, true, false);
					}
				}

				chunk.mSourceStage = -1;
				chunk.gridX = -1000;
				chunk.gridY = -1000;
				chunk.spawned = false;
			}

			if(destroyBuildings)
			{
				CleanupStage(stageCaches[stageCacheIndex]);
			}
			else
			{
				stageCaches[0].bPreSpawned = false;
			}
		}
	}
	
	/// <summary>
	/// Destroys every pooled building in every bucket and clears the stage's pre-spawned flag. Null
	/// entries, such as objects destroyed elsewhere, are skipped with a warning.
	/// </summary>
	private void CleanupStage(WorldStage stage)
	{
		if(mBuildingPoolBuckets == null)
		{
			Debug.Log("Building buckets were null!");
			return;
		}
		
        GameEventStateManager geStateManager = GameEventStateManager.Instance();
		for (int i = 0; i < mBuildingPoolBuckets.Length; ++i)
		{
	        Stack<SpawnObjectScriptBase> bPool = mBuildingPoolBuckets[i].mPool;
	    	while (bPool.Count > 0)
			{
				SpawnObjectScriptBase b = bPool.Pop();
				if(!b)
				{
					Debug.LogWarning("Building was null for class: " + i);
					continue;
				}
				GameObject.Destroy(b.gameObject);
			}
		}
		
		stage.bPreSpawned = false;
	}
	
	private bool GridChunkIsInRange( int gridPosX, int gridPosY )
	{
		// In range means the same row or one row either side, and the same column or up to two
		// columns ahead. Example: with the player in cell (5,2), chunk (7,3) is in range and (4,2)
		// is not.
		bool yInRange = Mathf.Abs(mPlayerGridY - gridPosY) < 2;
		int gridXDiff = gridPosX - mPlayerGridX;
		bool xInRange = gridXDiff >= 0 && gridXDiff < 3;
		return yInRange && xInRange;
	}
	
	/// <summary>
	/// Set for the duration of SpawnChunks; PostPlayerUpdate checks it before updating the player's
	/// square.
	/// </summary>
	bool spawningChunks = false;
	
	/// <summary>
	/// Requests seven cells: the player's own cell plus columns +1 and +2 across the player's row
	/// and the rows either side. SpawnChunk ignores cells that are already spawned.
	/// </summary>
	private void SpawnChunks()
	{
		if (mChunks == null)
		{
			Debug.LogError("SpawnChunks encounter null mChunks");
			return;
		}
		
		spawningChunks = true;
		
		SpawnChunk(mPlayerGridX, mPlayerGridY, currentStage);
	    SpawnChunk(mPlayerGridX + 1, mPlayerGridY, currentStage);
		SpawnChunk(mPlayerGridX + 1, mPlayerGridY - 1, currentStage);
		SpawnChunk(mPlayerGridX + 1, mPlayerGridY + 1, currentStage);
		SpawnChunk(mPlayerGridX + 2, mPlayerGridY, currentStage);	
	    SpawnChunk(mPlayerGridX + 2, mPlayerGridY - 1, currentStage);
	    SpawnChunk(mPlayerGridX + 2, mPlayerGridY + 1, currentStage);
			
		spawningChunks = false;
	}
	
	/// <summary>
	/// Waits nFrameDelay frames and drops the request if the cell left the in-range window
	/// meanwhile. It clears spawningChunks only after spawning the chunk marked last.
	/// </summary>
	private IEnumerator SpawnChunkDelayed( int nFrameDelay, int nGridPosX, int nGridPosY, int stage, bool lastChunk = false )
	{
		int i = 0;
		while( i < nFrameDelay )
		{
			yield return null;
			
			i++;
		}
		
		if( GridChunkIsInRange(nGridPosX, nGridPosY) == false ) yield break;
		
		SpawnChunk( nGridPosX, nGridPosY, stage );
		
		if( lastChunk == true ) 
		{
			spawningChunks = false;
		}
	}
	
	private WaitForSeconds waitHalfSecond = new WaitForSeconds ( 0.5f );
	/// <summary>
	/// Cached wait objects, so coroutines that yield them do not allocate a new one each time.
	/// </summary>
	private WaitForSeconds powerupRecycleLifetime = new WaitForSeconds(0.75f);
    
	/// <summary>
	/// Does nothing if the stage cache is already pre-spawned. Otherwise it picks patterns, passing
	/// the cache's current list as the previous stage's so those can be excluded, then starts
	/// filling the buckets. The pre-spawned flag is set only when that coroutine finishes.
	/// </summary>
	private void PreSpawnBuildingsForStage( int stageIdx, bool delayed )
	{
		WorldStage spawnStage = stageCaches[stageCacheIndex];
		if(!spawnStage.IsPreSpawned())
		{
			ChooseSpawnPatterns( stageIdx, Patterns(), stageCaches[stageCacheIndex].mStageSpawnPatterns, out stageCaches[stageCacheIndex].mStageSpawnPatterns);
			
	    	StartCoroutine(PreSpawnBuildingBuckets(delayed, stageIdx, spawnStage.mStageSpawnPatterns));
		}
	}

    /// <summary>
    /// An override pattern index admits exactly that one pattern. Otherwise a pattern needs
    /// mMinStage ≥ 0 and a stage within its range, where a max of −1 means no upper bound; for
    /// example, min 2 and max 4 admit stages 2 to 4.
    /// </summary>
    private static bool IsValidRandomSpawnPattern(int patternIndex, int forStage, List<ChunkSpawnPattern> allPatterns )
	{
		ChunkSpawnPattern pattern = allPatterns[patternIndex];
		
		GameEnvironmentOverride parmOverride = GameState.Instance().overrideParms;
		if(parmOverride != null && parmOverride.patternIndex >= 0)
		{
			return parmOverride.patternIndex == patternIndex;
		}
		
		return pattern.mMinStage >= 0 && forStage >= pattern.mMinStage && (pattern.mMaxStage == -1 || !(forStage > pattern.mMaxStage));
	}
	/// <summary>
	/// Shared scratch list, cleared before each sequence walk.
	/// </summary>
	private static List<int> patternSequenceLoopDetector = new List<int>(30);
	/// <summary>
	/// Builds the stage's pattern list: up to NUM_PATTERNS_PER_STAGE random picks, weighted by
	/// mStageFrequency, followed by the follow-on patterns of each pick with weight 0. The weight-0
	/// entries are pre-spawned for but never drawn by GetRandomPatternIndex.
	/// </summary>
	public static void ChooseSpawnPatterns( int stageIdx, List<ChunkSpawnPattern> allPatterns, List<PatternSelection> previousStagePatterns, out List<PatternSelection> chosenPatterns )
	{
		int numExpectedPatterns = WorldStage.NUM_PATTERNS_PER_STAGE;
		List<int> validPatternSet = new List<int>(allPatterns.Count);
		for (int i = 0; i < allPatterns.Count; ++i )
		{
			if (IsValidRandomSpawnPattern(i, stageIdx, allPatterns))
			{
				if(!validPatternSet.Contains(i)) validPatternSet.Add(i);
			}
		}
		
		if(previousStagePatterns != null)
		{
			// Removes the previous stage's patterns, follow-ons included, one by one while more
			// than NUM_PATTERNS_PER_STAGE candidates remain, so consecutive stages differ only as
			// far as the pool allows.
			for (int i = 0; i < previousStagePatterns.Count && validPatternSet.Count > WorldStage.NUM_PATTERNS_PER_STAGE; ++i)
			{
				int patternIdx = previousStagePatterns[i].patternIdx;
				validPatternSet.Remove(patternIdx);
			}
		}
			
		chosenPatterns = new List<PatternSelection>(numExpectedPatterns*2);
		
		int numChosen = 0;
		// Draws without replacement. The temporary weight of 1 marks an entry as randomly chosen,
		// as opposed to a follow-on.
		while(numChosen < numExpectedPatterns && validPatternSet.Count > 0)
		{
			int choice = GameRandom.Range(0, validPatternSet.Count);
			
			float weight = 1.0F;
			++numChosen;
			chosenPatterns.Add( new PatternSelection( validPatternSet[choice], weight ) );
			validPatternSet.RemoveAt(choice);
		}

		// With no valid pattern, the returned list is empty.
		if(numChosen == 0)
		{
			Debug.LogError("Couldn't find at last one valid pattern for stage" + stageIdx);
			return;
		}
		
		// Normalises each pick's frequency by the picks' total. Example: frequencies 1 and 3 give
		// weights 0.25 and 0.75, and a frequency of 0 gives weight 0.
		float sum = 0;
		for(int i = 0; i < chosenPatterns.Count; ++i)
		{
			if(chosenPatterns[i].patternWeight > 0.0F)
			{
				float freq = allPatterns[chosenPatterns[i].patternIdx].mStageFrequency;
				sum += freq;
			}
		}
		
		if(sum > 0.0F)
		{
			for(int i = 0; i < chosenPatterns.Count; ++i)
			{
				if(chosenPatterns[i].patternWeight > 0.0F)
				{
					float freq = allPatterns[chosenPatterns[i].patternIdx].mStageFrequency;
					chosenPatterns[i].patternWeight = freq / sum;
				}
			}
		}
		else
		{
			Debug.Log("all chosen patterns for stage had zero weight, punting...");
			// When every frequency is zero, each pick gets an equal share; for example, 4 picks
			// get 0.25 each.
			AssignWeightsToPatternSet(chosenPatterns, 1.0F / numChosen);
		}
		
		//add in next-in-sequence patterns
		for( int i = chosenPatterns.Count - 1; i >= 0; --i )
		{
			int patternIdx = chosenPatterns[i].patternIdx;
			ChunkSpawnPattern pattern = allPatterns[patternIdx];
		
            patternSequenceLoopDetector.Clear();
            while( pattern.nextPatternIdx >= 0 && pattern.nextPatternIdx < allPatterns.Count )
			{
                int nextIdx = pattern.nextPatternIdx;
                if (patternSequenceLoopDetector.Contains(nextIdx))
                {
                    //break out of possible infinite loop
                    break;
                }
				chosenPatterns.Add(new PatternSelection(nextIdx, 0.0f));
                patternSequenceLoopDetector.Add(nextIdx);
                pattern = allPatterns[nextIdx];
			}
		}

	}
	
	/// <summary>
	/// Only entries with positive weight change, so weight-0 follow-ons stay undrawable.
	/// </summary>
	private static void AssignWeightsToPatternSet( List<PatternSelection> theSet, float weight )
	{
		for(int i = 0; i < theSet.Count; ++i)
		{
			if(theSet[i].patternWeight > 0)
			{
				theSet[i].patternWeight = weight;
			}
		}
	}

    /// <summary>
    /// Live count per object ID. A missing key reads as 0.
    /// </summary>
    private Dictionary<string, int> spawnedCountsByObjectID = new Dictionary<string, int>();

    /// <summary>
    /// Rejects a powerup prefab when it spawned less than mMinDistanceBetween ago, when it is a
    /// boost while the rotation percentage is under 0.15, when its required item is locked, or when
    /// the stage is outside its range (a max of −1 means no upper bound).
    /// </summary>
    private bool ValidatePrefabSpawnChoice( PowerupPrefabInfo info, int stageNum )
	{
		if( info.Prefab == null )
		{
			Debug.LogError("Prefab info for powerup is null");
			return false;
		}

		double distSinceLast = 0;
		if(mPerPowerupTypeDistanceSpawned.ContainsKey(info.Prefab))
		{
			distSinceLast = mPlayer.Distance() - mPerPowerupTypeDistanceSpawned[info.Prefab];
		}
		
		// A zero distance is treated as never spawned and skips the spacing check.
		if( distSinceLast > 0 && // 0 means we haven't yet spawned any.
			distSinceLast < info.mMinDistanceBetween )
		{
			return false;
		}
		
		Powerup powerup = info.Prefab.GetComponent<Powerup>();
		if( powerup != null &&
			powerup.mType == Powerup.PowerupType.PT_Boost &&
			GameState.Instance().GetRotationPct() < 0.15f )
		{
			return false;
		}
		
		if( info.mRequiredItemUnlock != ItemID.Unset &&
			!mPlayer.StatsLogic().IsItemUnlocked( mPlayer.Stats(), info.mRequiredItemUnlock ) )
		{
			return false;
		}
		
		return info.mMinStage <= stageNum && (info.mMaxStage == -1 || !(stageNum > info.mMaxStage));
	}

	/// <summary>
	/// Moves the player to the end of the current block plus the remaining blocks. Example:
	/// GridSize 5000, x 12000 and 3 blocks left move the player by 3000 + 15000 to x 30000. Setting
	/// remaining to 1 lets the forward step in PostPlayerUpdate bring it to 0 and advance the
	/// stage.
	/// </summary>
	public void WarpPlayerThroughRegion()
	{
		int blocksRemaining = currentStageGridRemaining;
		float distToBlockEnd = GridSize() - (player.transform.position.x)%GridSize();
		player.transform.position += Vector3.right * (distToBlockEnd + blocksRemaining*GridSize());
		currentStageGridRemaining = 1;
		PostPlayerUpdate();
	}
	
	public void SpawnRow( int gridX, int gridY, int row, WorldStage stage, int chunkIndex )
	{
		SpawnRowFromPattern(gridX, gridY, row, stage, chunkIndex);
	}

    /// <summary>
    /// Moves a pooled sound object to pos, starts it 0.1 s before timeToPass, and returns it to the
    /// pool 0.75 s after that.
    /// </summary>
    public void PlayWhizby(Vector3 pos, float timeToPass)
    {
        StartCoroutine(DoWhizby(GetWhizByObj(pos), timeToPass));
    }

    private IEnumerator DoWhizby(GameObject whizbyObj, float timeToPass)
    {
        float whizByLeadIn = 0.1f;
        yield return new WaitForSeconds(Mathf.Max(0.0f, timeToPass - whizByLeadIn));
        whizbyObj.GetComponent<AudioSource>().Play();

        yield return new WaitForSeconds(0.75f);

        RecycleWhizByObj(whizbyObj);
    }

    /// <summary>
    /// Destroys any existing sound objects and then creates 10 fresh ones.
    /// </summary>
    private void CreateWhizByObjects()
    {
        while (WhizbyObjects.Count > 0)
        {
            GameObject.Destroy(WhizbyObjects.Pop());
        }

        for (int i = 0; i < 10; i++)
        {
            GameObject newWhizByObj = (GameObject)GameObject.Instantiate(mWhooshSoundPrefabObj);
            WhizbyObjects.Push(newWhizByObj);
        }
    }

    private void RecycleWhizByObj(GameObject whizbyObj)
    {
        whizbyObj.GetComponent<AudioSource>().Stop();
        WhizbyObjects.Push(whizbyObj);
    }
	
	private GameObject GetWhizByObj(Vector3 pos)
	{
		GameObject whizbyObj;
		if(WhizbyObjects.Count > 0)
		{
			whizbyObj = WhizbyObjects.Pop();
		}
		else
		{
			whizbyObj = (GameObject)GameObject.Instantiate(mWhooshSoundPrefabObj);
		}
		whizbyObj.transform.position = pos;
		return whizbyObj;
	}


    /// <summary>
    /// Checks every 0.1 s and destroys obj once the player's x is at least passDistance beyond it.
    /// </summary>
    private IEnumerator DeleteWhenPlayerPasses(GameObject obj, float passDistance)
    {
        while ((mPlayer.transform.position.x - obj.transform.position.x) < passDistance)
        {
            yield return new WaitForSeconds(0.1f);
        }
        GameObject.Destroy(obj);
    }

	
	/// <summary>
	/// Returns a position in the stage's selection list, not a pattern index. The seed combines the
	/// date, 20 × the column and the row wrapped into 0–20, so a cell gets the same choice each
	/// time. The cumulative weights are walked until they exceed a uniform draw; for example,
	/// weights 0.25 and 0.75 with a draw of 0.6 select position 1.
	/// </summary>
	private int GetRandomPatternIndex( int forGridX, int forGridY )
	{
		int baseSeed = GameState.Instance().GetDateSeed();

		// add our current X and Y position. make the values unique
		int finalSeed = baseSeed + (forGridX * 20) + (GameUtilities.Wrap(forGridY, 0, 20));
		GameRandom.Init(finalSeed);

		float rndSelector = GameRandom.Range(0.0F, 1.0F);
		float weightSum = 0.0F;

		int chosenPattern = 0;
		for(int i = 0; i < stageCaches[stageCacheIndex].mStageSpawnPatterns.Count; ++i)
		{
			PatternSelection selection = stageCaches[stageCacheIndex].mStageSpawnPatterns[i];
			weightSum += selection.patternWeight;
			
			if(weightSum > rndSelector)
			{
				break;
			}
			
			chosenPattern++;
		}

		if(Debug.isDebugBuild && stageCaches[stageCacheIndex].mStageSpawnPatterns[chosenPattern].patternWeight == 0.0F)
		{
			Debug.LogError("Error: chose pattern with 0 weight.");
		}
        
		return chosenPattern;
	}
	
	/// <summary>
	/// Returns the slot holding a spawned chunk at that cell, or −1 when there is none.
	/// </summary>
	private int GetSpawnedChunkForSpace(int gridX, int gridY)
	{
		int chunkForNeighbor = -1;
		
		for(int i = 0; i < NUM_CHUNKS; ++i)
		{
			if(!mChunks[i].spawned)
			{
				continue;
			}

			if(mChunks[i].spawned && mChunks[i].gridX == gridX && mChunks[i].gridY == gridY)
			{
				chunkForNeighbor = i; break;
			}
		}

		return chunkForNeighbor;
	}
	
	/// <summary>
	/// Claims a free record for the cell. The scan keeps the last free slot it finds and returns
	/// early if the cell is already spawned; with no free slot nothing happens. A chunk whose
	/// pattern stays −1 is still marked spawned but produces no rows.
	/// </summary>
	public void SpawnChunk( int gridX, int gridY, int stageNum )
	{
		int availableIdx = -1;
		
		//double check to make sure we don't already have it. If we do, nothing else to do
		for(int i = 0; i < NUM_CHUNKS; ++i)
		{
			if(!mChunks[i].spawned)
			{
				availableIdx = i;
			}

			if(mChunks[i].spawned && mChunks[i].gridX == gridX && mChunks[i].gridY == gridY)
			{
				return;
			}
		}
		
		//find an inactive block
		if(availableIdx != -1)
		{
			SpawnedChunk chunk = mChunks[availableIdx];
			chunk.spawned = true;
			chunk.gridX = gridX;
			chunk.gridY = gridY;
			chunk.mSourceStage = stageNum;
			chunk.mPatternIdx = -1;
			int stageProgress = GetStageGridProgress();
			int gridXDiff = gridX - mPlayerGridX;

            bool bCanSpawnPattern = false;

			const int atLeastStageIdx = 0;
			// When a stage has a finite length, its last two blocks are left without patterns.
			bool inLastStageBlocks = currentStageGridRemaining <= 2 && !(worldDef.stageLengthOverride == -1);
			// spawning non-terminating section, allow patterns
			if( !inLastStageBlocks && (stageProgress+gridXDiff >= atLeastStageIdx) )
			{
				bCanSpawnPattern = true;
			}

			if( bCanSpawnPattern )
			{
				WorldStage theStage = stageCaches[stageCacheIndex];
				int patternIdx = -1;
				
				bool chunkDependsOnPrevious = false;
				//look for a neighboring pattern that provides a sequence (we need to be ok with these, but not include them in the weighted randomization)
				int neighboringChunkIdx = GetSpawnedChunkForSpace(gridX - 1, gridY);
				if(neighboringChunkIdx >= 0)
				{
					int neighborsPatternIdx = mChunks[neighboringChunkIdx].mPatternIdx;
					if(neighborsPatternIdx >= 0)
					{
						ChunkSpawnPattern neighborsPattern = Patterns()[neighborsPatternIdx];
						if(neighborsPattern.nextPatternIdx >= 0)
						{
							patternIdx = neighborsPattern.nextPatternIdx;
							chunkDependsOnPrevious = true;
						}
					}
				}
				
				//else, choose a chunk based on the stage and weights
				int chosenPattern = 0;
				if(!chunkDependsOnPrevious)
				{
					int baseSeed = GameState.Instance().GetDateSeed();

					// add our current X and Y position. make the values unique
					int finalSeed = baseSeed + (gridX * 20) + gridY;
					GameRandom.Init(finalSeed);
					
					chosenPattern = GetRandomPatternIndex(gridX, gridY);
					patternIdx = theStage.mStageSpawnPatterns[chosenPattern].patternIdx;
				}

				// On an invalid index the chunk stays claimed with pattern −1, so it holds its
				// slot but spawns nothing.
				if(patternIdx < 0 || patternIdx >= Patterns().Count)
				{
					Debug.LogError("Random chosen pattern was out of range! " + chunk.mPatternIdx);
					return;
				}
				
				theStage = stageCaches[stageCacheIndex];
				chunk.mPatternIdx = patternIdx;
				chunk.spawnChunkID =globalSpawnChunkID;
				chunk.nextSpawnRow = 0;
				if(Patterns()[patternIdx].mMinStage == -1 && !chunkDependsOnPrevious)
				{
					Debug.LogError("Error: Spawning pattern designed for sequence on its own. Pattern index: " + patternIdx + " weight: " + stageCaches[0].mStageSpawnPatterns[chosenPattern].patternWeight);
				}
		        // Falls back to a pre-spawn that is not delayed, which fills the buckets before
		        // returning.
		        if (!theStage.IsPreSpawned())
				{
					Debug.LogError("SpawnChunk called before spawning finished");
					PreSpawnBuildingsForStage(currentStage, false);
				}

	            globalSpawnChunkID++;
			}
		}
	}
	
	/// <summary>
	/// Visits chunks round-robin from nextSpawnChunkIdx, which persists across frames, placing at
	/// most one row per chunk per pass. Rows starting more than 15 units behind the player are
	/// skipped without spawning. Passes repeat until 7 objects have been placed this frame or a
	/// pass places no row. The budget counts objects but is only checked between passes, so one
	/// pass can exceed it.
	/// </summary>
	public void UpdateChunkSpawning()
	{
		Transform playerTransform = mPlayer.transform;
		int subGridSubDiv = mChunkSubgridSubdivisions;
		float gridSize = GridSize();
		float playerX = playerTransform.position.x;

		const int objectsPerFrame = 7;
		buildingsSpawnedThisFrame = 0;
        while( buildingsSpawnedThisFrame < objectsPerFrame )
		{
			int buildingsSpawnedThisPass = 0;
			for( int iChunk = 0; iChunk < NUM_CHUNKS; ++iChunk )
			{
				SpawnedChunk chunk = mChunks[nextSpawnChunkIdx];
				
				int nextSpawnRow = chunk.nextSpawnRow;
				// Example: column 3, GridSize 6400, row 10 and cells 100 wide give a row start of
				// 19200 + 1000 = 20200.
				float rowStart = chunk.gridX*gridSize + nextSpawnRow*subGridWidth;

				float distRowStartToPlayer = rowStart-playerX;
				
				if ( chunk.mPatternIdx == -1 )
				{
					//skip this one
				}
				else if( chunk.nextSpawnRow >= subGridSubDiv )
				{
					//skip this one
				}
				else if( distRowStartToPlayer > mBuildingSpawnDistance )
				{
					//skip this one
				}
				else if( distRowStartToPlayer < -15 )
				{
					chunk.nextSpawnRow++;
				}
				else
				{
					SpawnRow( chunk.gridX, chunk.gridY, nextSpawnRow, stageCaches[0], nextSpawnChunkIdx);
				    ++chunk.nextSpawnRow;
					
					buildingsSpawnedThisPass++;
				}
				
				nextSpawnChunkIdx++;
				if(nextSpawnChunkIdx == mChunks.Length)
				{
					nextSpawnChunkIdx = 0;
				}
			}
			
			if( buildingsSpawnedThisPass == 0 )
			{
				//if we couldn't spawn anything this pass we must have used up all buildings available
				break;
			}
		}
	}
	private int nextSpawnChunkIdx = 0;
	private int buildingsSpawnedThisFrame = 0;

	/// <summary>
	/// Below shader level 30 the shadow component is disabled. Otherwise it uses the left Oculus
	/// camera when one is set, or the main camera, together with the sun light and the shared
	/// shadow plane.
	/// </summary>
	public void SetupShadowComponent(PlaneShadow sh, Renderer mesh = null)
	{
		if( ShaderModel >= 30 )
	    {
	        sh.cam = Camera.main;
	        if (GameState.Instance().OculusLeftCam)
	            sh.cam = GameState.Instance().OculusLeftCam.GetComponent<Camera>();

	        sh.theLight = GameState.Instance().sunPivot.mSunLight;
	        sh.plane = mShadowPlaneObj.transform;
			if(mesh)
			{
				sh.objToProjectRenderer = mesh;
			}
	    }
	    else
	    {
			sh.enabled = false;
	    }
	}
	
	/// <summary>
	/// Fades the cloud over one second from 95% of the fog colour to the current cloud colour, then
	/// swaps back to the shared cloud material. The check guards against a cloud destroyed during
	/// the fade.
	/// </summary>
	IEnumerator BlendInCloud(GameObject cloud)
	{
		cloud.GetComponent<Renderer>().material = mCloudBlendInMat;
		
		const float blendTime = 1.0f;
		float blendLeft = blendTime;
		
		Color startColor = RenderSettings.fogColor*0.95f;
		// The blend material is copied so that each cloud can fade its colour independently; the
		// shared material is restored at the end and the copy destroyed.
		cloud.GetComponent<Renderer>().material = Instantiate(cloud.GetComponent<Renderer>().material) as Material;
		Material mat = cloud.GetComponent<Renderer>().material;
		while( blendLeft > 0.0f )
		{
			blendLeft = Mathf.Max( 0.0f, blendLeft - Time.deltaTime );
			mat.color = Color.Lerp(startColor, mCloudColor, (blendTime - blendLeft)/blendTime );
			yield return null;
		}
		
		if(cloud)
		{
			cloud.GetComponent<Renderer>().material = mCloudMaterial;
		}
		Destroy(mat);
	}
	
	#region Debugging

	/// <summary>
	/// Returns the stored footprint bytes of the chunk's pattern.
	/// </summary>
	byte[] GetChunkSpawnFootprint( int chunkIndex )
	{
		return Patterns()[mChunks[chunkIndex].mPatternIdx].mSpawnFootprint;
	}

	#endregion //Debugging
	
	/// <summary>
	/// Creates a cloud at the recycle point with a random uniform scale from 3 to 5, baked into the
	/// object. It draws from UnityEngine.Random, not GameRandom, so the seeded spawn sequence is
	/// untouched.
	/// </summary>
	private Cloud SpawnACloud()
    {
		float size = UnityEngine.Random.Range(3.0f, 5.0f);
        GameObject cloudPrefabToUse = mCloudPrefabs[UnityEngine.Random.Range(0, mCloudPrefabs.Length)];
		GameObject cloudObj = (GameObject) Instantiate(
			cloudPrefabToUse,
			RECYCLE_LOC,
			cloudPrefabToUse.transform.rotation);

		cloudObj.transform.localScale = new Vector3(size, size, size);
		WorldDefinition.BakeObjectScale(cloudObj);

		Cloud cloud = cloudObj.GetComponent<Cloud>();
		cloud.SetupSpawnable();
		return cloud;
	}

    /// <summary>
    /// Magnet is checked first, so if both magnet abilities are active the scale is 2. The result
    /// is also stored in powerupScale.
    /// </summary>
    public static float CalculatePowerupScale()
    {
        float newScale = 1f;
        GameState state = GameState.Instance();
        if (state.mStatsLogic.IsAbilityActive(state.mStats, ItemID.Ability_Magnet))
        {
            newScale = 2.0f;
        }
        else if (state.mStatsLogic.IsAbilityActive(state.mStats, ItemID.Ability_Magnet2))
        {
            newScale = 4.0f;
        }

        powerupScale = newScale;
        return powerupScale;
    }
    
	/// <summary>
	/// Flags the player for rebuilding on the next StartRound. If the magnet scale changed, each
	/// live spawned powerup has its radius reset.
	/// </summary>
	public void NotifyAbilitiesChanged()
	{
        playerShipChanged = true;
        GameState state = GameState.Instance();
        if (state.spawnManager)
        {
            float oldPowerupScale = WorldSpawnManager.powerupScale;
		
            if (WorldSpawnManager.CalculatePowerupScale() != oldPowerupScale)
            {
                List<Powerup> powerups = Powerup.allSpawnedPowerups;
                Debug.Log("Magnet Ability changed, updating " + powerups.Count + " powerups");
                for (int i = 0; i < powerups.Count; i++)
                {
                    if (powerups[i])
                    {

                        powerups[i].ResetRadius(state);
                    }
                }
            }
        }

	}
	
	/// <summary>
	/// Sizes the pool array to the number of powerup types. Each type with a hit effect gets two
	/// inactive instances, and only while its queue is empty, so several prefabs of one type do not
	/// add more.
	/// </summary>
	private void InitPowerupFX()
	{
		const int initPowerupPoolSize = 2;
		string[] powerupTypeNames = Enum.GetNames(typeof(Powerup.PowerupType));
		mPowerupEffectPools = new Queue<ParticleSystem>[powerupTypeNames.Length];
		for(int i = 0; i < mPowerupPrefabs.Length; ++i)
		{
			Powerup p = mPowerupPrefabs[i].Prefab.GetComponent<Powerup>();
			int poolIdx = (int)p.mType;
			if(p.mHitEffect)
			{
				if(mPowerupEffectPools[poolIdx] == null)
					mPowerupEffectPools[poolIdx] = new Queue<ParticleSystem>(initPowerupPoolSize);
				
				if(mPowerupEffectPools[poolIdx].Count == 0)
				{
					for(int j = 0; j < initPowerupPoolSize; ++j)
					{
						GameObject spawnedObj = (GameObject)GameObject.Instantiate(p.mHitEffect.gameObject, RECYCLE_LOC, p.mHitEffect.gameObject.transform.rotation);
						ParticleSystem powerupFX = spawnedObj.GetComponent<ParticleSystem>();
						spawnedObj.SetActive(false);
						if(powerupFX)
						{
							mPowerupEffectPools[poolIdx].Enqueue(powerupFX);
						}
						else
						{
							Debug.LogError("Couldn't spawn powerup effect : " + p.name);
						}
					}
				}
			}
		}
	}
	
	private void DestroyPowerupFXPools()
	{
		for( int i = 0; i < mPowerupEffectPools.Length; ++i )
		{
			while(mPowerupEffectPools[i] != null && mPowerupEffectPools[i].Count > 0)
			{
				GameObject fx = mPowerupEffectPools[i].Dequeue().gameObject;
				GameObject.Destroy(fx);
			}
			if( mPowerupEffectPools[i] != null )
				mPowerupEffectPools[i].Clear();
		}
	}
	
	/// <summary>
	/// The queue works as a ring: an effect is taken from the front and put straight back, so with
	/// two per type the third request reuses the first. The owner's instance ID is written into the
	/// name so that RecyclePowerupFX_Internal can tell a reused effect apart from the one it was
	/// called for.
	/// </summary>
	public ParticleSystem GetPowerupFX(Powerup.PowerupType type, GameObject owningObj)
	{
		int poolIdx = (int)type;
		ParticleSystem fx = mPowerupEffectPools[poolIdx].Dequeue();
		if (!fx)
		{
			Debug.LogError("GetPowerupFX Returned null object!");
			return null;
		}

		mPowerupEffectPools[poolIdx].Enqueue(fx);
		fx.gameObject.name = owningObj.GetInstanceID().ToString(); //mark it with an id
		fx.gameObject.SetActive(true);

		return fx;
	}
	
	/// <summary>
	/// After 0.75 s the effect is deactivated only if its name still carries this owner's ID. An
	/// effect already handed to another owner is left playing.
	/// </summary>
	private IEnumerator RecyclePowerupFX_Internal( GameObject ownerObj, ParticleSystem p, Powerup.PowerupType type )
	{
		yield return powerupRecycleLifetime;

		//make sure no one else has claimed this fx object...
		if(p.gameObject.name == ownerObj.GetInstanceID().ToString())
		{
			p.gameObject.name = "UnusedPowerupFX";
			p.gameObject.SetActive(false);
		}
	}
	
	public void RecyclePowerupFX( GameObject ownerObj, ParticleSystem p, Powerup.PowerupType type )
	{
		StartCoroutine(RecyclePowerupFX_Internal(ownerObj, p, type));
	}
	
	/// <summary>
	/// Takes from the pool when possible; otherwise it instantiates a new cloud during play.
	/// </summary>
	private Cloud GetCloud()
    {
		if(mCloudPool.Count > 0)
		{
			Cloud c = mCloudPool.Dequeue();
			EnableSpawnableObject(c,true);
			return c;
		}
		
		if(Debug.isDebugBuild)
		{
			Debug.Log("Warning: spawning cloud during play");
		}
		
		return SpawnACloud();
	}
	
	private void RecycleCloud(Cloud cloud)
    {
        EnableSpawnableObject(cloud, false);
		mCloudPool.Enqueue(cloud);
	}
	
	private void RecycleAllClouds()
	{
		while(mActiveClouds.Count > 0)
		{
			RecycleCloud(mActiveClouds.Dequeue());
		}
	}
	
	/// <summary>
	/// Pre-creates 32 clouds and puts them straight into the pool, disabled.
	/// </summary>
	private void InitClouds()
    {
		if(worldDef.spawnClouds || worldDef.alwaysSpawnClouds)
		{		
			int numCloudsToSpawn = 32;
			for(int i = 0; i < numCloudsToSpawn; ++i)
			{
				RecycleCloud(SpawnACloud());
			}
		}
	}
	
	/// <summary>
	/// After each 600 units, while clouds are on for this stage and the rotation percentage is
	/// under 0.6 (or clouds are always on), the timer resets and a cloud spawns with probability
	/// mCloudDensity. It appears 16000 ahead, at a random z within ±16000 and a height of 250 to
	/// 1000. When the distance is due but the rotation check fails, the timer keeps growing.
	/// </summary>
	private void UpdateClouds()
    {
        if (Time.deltaTime <= 0)
        {
            return;
        }
        
        const float distPerCloudSpawn = 600;
		float rotationPct = GameState.Instance().GetRotationPct();
        if (DistanceSinceCloudSpawn > distPerCloudSpawn && mSpawnCloudsThisRound)
		{
			if( rotationPct < 0.6 ||
				GameState.Instance().worldDef.alwaysSpawnClouds)
			{
				DistanceSinceCloudSpawn = 0;
				
				if(GameRandom.Range(0.0F, 1.0f) < mCloudDensity)
				{
					float POS_Y = GameRandom.Range(250, 1000);
					float size = GameRandom.Range(3.0F, 5.0F);
		
					float POS_X = mPlayer.transform.position.x + 16000;
					float POS_Z = mPlayer.transform.position.z + GameRandom.Range(-16000, 16000);
					Vector3 cloudPos = new Vector3 (POS_X, POS_Y, POS_Z);

					Cloud cloud = GetCloud();
					cloud.transform.position = cloudPos;
					mActiveClouds.Enqueue(cloud);
					
					PlaneShadow shadowPlane = cloud.gameObject.GetComponent<PlaneShadow>();
					if( shadowPlane && shadowPlane.enabled )
					{
						SetupShadowComponent(shadowPlane);
					}
					
					StartCoroutine(BlendInCloud(cloud.gameObject));
					
					// At most one cloud is recycled per spawn: the oldest one, once the player has
					// passed it.
					Cloud back = mActiveClouds.Peek();
					if( back.myTransform.position.x < mPlayer.transform.position.x )
					{
						mActiveClouds.Dequeue();
		                RecycleCloud(back);
		            }
				}
			}
		}
	}

    /// <summary>
    /// Instantiates the class's prefab, tags it as a building, names it after the definition ID,
    /// and marks it not recycled. A definition without a prefab logs an error and returns null.
    /// </summary>
    private SpawnObjectScriptBase SpawnNewBuilding(int classIdx, Vector3 position, Quaternion rotation)
    {
        SpawnObjectInfo objectToSpawnInfo = worldDef.ObjectDefinitions[classIdx];
        GameObject obj = objectToSpawnInfo.prefab;
        if (obj)
        {
            GameObject newObj = GameObject.Instantiate ( 
                                                        obj, 
                                                        position, 
                                                        rotation
                                                        ) as GameObject;

            newObj.tag = TAG_BUILDINGS;

            newObj.name = objectToSpawnInfo.id;
            newObj.SetActive(true);

            SpawnObjectScriptBase script = newObj.GetComponent<SpawnObjectScriptBase>();
			if (Debug.isDebugBuild && script == null)
			{
				Debug.LogError("No SpawnObjectScriptBase component on: " + objectToSpawnInfo.id);
			}
			
			script.recycled = false;
            return script;
        }
        Debug.LogError("SpawnNewBuilding with class index " + classIdx + " and id " + worldDef.ObjectDefinitions[classIdx].id + 
            " failed because object definition had no prefab! Something's probably wrong with the object definition itself..");
        return null;
    }

	/// <summary>
	/// Uses the class index of the object's own pool script when it has one. Otherwise it parses
	/// the root object's name as an index into the definitions and returns null if that fails or is
	/// out of range.
	/// </summary>
	public SpawnObjectInfo GetSpawnableDefFromObj(GameObject obj)
	{
		Transform parent = obj.transform;
		for( ; parent.parent != null; parent = parent.parent )
		{
			//just scoot up the hierarchy
		}

		SpawnObjectScriptBase scriptBaseComponent = obj.GetComponent<SpawnObjectScriptBase>();
		if (scriptBaseComponent && scriptBaseComponent.classIdx != -1)
		{
			return worldDef.ObjectDefinitions[scriptBaseComponent.classIdx];
		}
		
		//if no script base component, default back to old behavior
		int parentIdx = -1;
		if (Int32.TryParse(parent.gameObject.name, out parentIdx) && parentIdx >= 0 && parentIdx < worldDef.ObjectDefinitions.Count)
		{
			return worldDef.ObjectDefinitions[parentIdx];
		}

		return null;
	}

	public void RegisterSpawnEventForObjectDef( string objectID )
	{
		int count = 0;
		spawnedCountsByObjectID.TryGetValue(objectID, out count);
		count++;
		spawnedCountsByObjectID[objectID] = count;
	}
	
	/// <summary>
	/// Same counting as registering, but subtracting; an ID never registered drops to −1.
	/// </summary>
	public void RegisterUnspawnEventForObjectDef( string objectID )
	{
		int count = 0;
		spawnedCountsByObjectID.TryGetValue(objectID, out count);
		count--;
		spawnedCountsByObjectID[objectID] = count;
	}
	
	public int GetSpawnCountForObjectDef( string objectID )
	{
		int count = 0;
		spawnedCountsByObjectID.TryGetValue(objectID, out count);
		return count;
	}
	
	
	/// <summary>
	/// Ignores null buildings and logs invalid class indices. The spawn-event ID is cleared after
	/// its count is decremented, so a repeated recycle does not decrement again. The object is
	/// marked recycled, optionally broadcast, disabled now or queued, unparented so it no longer
	/// follows a parent's transform, and pushed onto its class bucket.
	/// </summary>
	public void RecycleBuildingIntoBucket(SpawnObjectScriptBase building, int classIdx, bool notifyRecycle, bool deferDisable)
	{
		if (building == null)
		{
			return;
		}
		
		if( classIdx < 0 || classIdx >= mBuildingPoolBuckets.Length )
		{
			Debug.LogWarning("Couldn't recycle bulding because class index was out of range: " + 
				 building.name + ". index: " + classIdx);
			return;
		}

		if (!String.IsNullOrEmpty(building.GE_SpawnID))
		{
			RegisterUnspawnEventForObjectDef(building.GE_SpawnID);
			building.GE_SpawnID = null;
		}
		
		building.recycled = true;

		GameObject obj = building.gameObject;
		if (notifyRecycle)
		{
			building.BroadcastRecycledIntoPool();
		}

		if (obj != null)
		{
			const bool enableActive = false;
            building.noEarlyCull = false;
			building.spawnedChunkIdx = -1;
            if (deferDisable)
            {
                AddToDisableStack(building);
            }
            else
			    EnableSpawnableObject(building, enableActive);

            if (building.myTransform.parent != null)
            {
                building.myTransform.parent = null;
            }
			building.recycleSelfWhenParentRecycled = false;
			mBuildingPoolBuckets[classIdx].mPool.Push(building);
		}
	}
	
	public bool CheckEarlyRecycle( SpawnObjectScriptBase b )
	{
		return false;
	}
	
	/// <summary>
	/// Thin static wrappers that forward to the object's own activation methods.
	/// </summary>
	public static void EnableSpawnableObject(SpawnObjectScriptBase obj, bool active)
	{
        obj.SetSpawnableActive(active);
	}

    public static void EnableSpawnObject_Rendering(SpawnObjectScriptBase obj, bool active)
    {
        obj.SetSpawnableActive_Renderers( true );
		obj.gameObject.SetActive(active);
    }

    public static void EnableSpawnObject_Collision(SpawnObjectScriptBase obj, bool active)
    {
        obj.SetSpawnableActive_Collision(active);
    }
	
	/// <summary>
	/// Pops leading null entries, which include destroyed objects, and instantiates a new instance
	/// when the bucket is empty. A reused instance is moved into place and reset from its
	/// definition. In both cases it is then tagged, given the prefab's layer, marked not recycled,
	/// given a kinematic rigidbody if it collides and lacks one, and enabled. Dynamic objects run
	/// their spawn events when executeSpawnEvents is set.
	/// </summary>
	public SpawnObjectScriptBase GetBuildingFromBucket(int classIdx, Vector3 spawnPosition, Quaternion spawnRotation, bool executeSpawnEvents = true)
	{
		if (mBuildingPoolBuckets.Length <= classIdx)
		{
			Debug.LogError("Erorr, couldn't find building class: " + classIdx);
			return null;
		}
		SpawnObjectScriptBase building = null;
		BuildingPool pool = mBuildingPoolBuckets[classIdx];

        while (pool.mPool.Count > 0 && pool.mPool.Peek() == null)
        {
            Debug.LogWarning("mBuildingPoolBuckets had null entry for: " + worldDef.ObjectDefinitions[classIdx].id);
            pool.mPool.Pop();
        }

        if (pool.mPool.Count == 0)
		{
            if (Debug.isDebugBuild && Application.isEditor)
			{
				Debug.LogWarning("Spawning building during gameplay for empty bucket: " + worldDef.ObjectDefinitions[classIdx].id);
			}
			building = SpawnNewBuilding(classIdx, spawnPosition, spawnRotation);
		}
		else
		{
			building = pool.mPool.Pop();
            
            Transform buildingTransform = building.transform;
            buildingTransform.position = spawnPosition;
            buildingTransform.rotation = spawnRotation;
            worldDef.ResetSpawnObject(building, worldDef.ObjectDefinitions[classIdx]);
		}
		if( building != null )
		{
			SpawnObjectInfo objectToSpawnInfo = worldDef.ObjectDefinitions[classIdx];
			building.gameObject.tag = TAG_BUILDINGS;
			building.gameObject.layer = objectToSpawnInfo.prefab.layer;
			building.recycled = false;
			
			// Add rigid bodies so they will collide if they need to
			if( objectToSpawnInfo.noCollision == false &&
			    building.gameObject.GetComponent<Collider>() != null )
			{
				//This should already be in place, but just in case..
				Rigidbody rb = building.GetComponent<Rigidbody>();
				if( rb == null )
				{
					Debug.LogWarning("Adding RigidBody to object at runtime!");
					rb = building.gameObject.AddComponent<Rigidbody>();
	                rb.isKinematic = true;
                    
				}
			}
			
			EnableSpawnableObject(building, true);
            
			if(objectToSpawnInfo.isDynamic && executeSpawnEvents)
			{
				building.OnSpawnedInWorld();
		        //Execute Game Events
		        GameEventStateManager.Instance().ExecuteEventsForSpawnObject(building, worldDef.ObjectDefinitions[classIdx], 0);
			}
		}
		
		if (Debug.isDebugBuild && Application.isEditor && building != null)
		{
			if (building.myTransform.parent != null)
			{
				Debug.LogWarning("Building in recycle pool had a parent! Object: " + worldDef.ObjectDefinitions[classIdx].id + " parent: " + building.myTransform.parent.gameObject.name);
			}
			if (!building.gameObject.activeInHierarchy)
			{
				Debug.LogWarning("GetBuildingBucket returning object that's disabled in hierarchy! " + worldDef.ObjectDefinitions[classIdx].id + " active self: " + building.gameObject.activeSelf);
			}
		}

		return building;
	}
	
	public void SetSpawnPattern(ChunkSpawnPattern p, int index)
	{
		Patterns()[index] = p;
	}
	
	public void SetSpawnPatternCollection( SpawnPatternCollection collection )
	{
		worldDef.patterns = collection;
	}
	
	public SpawnPatternCollection GetSpawnPatternCollection()
	{
		return worldDef.patterns;
	}
	
	public List<ChunkSpawnPattern> Patterns()
	{
		return worldDef.patterns.mPatterns;
	}

    public ChunkSpawnPattern GetSpawnPattern( int index )
    {
        return Patterns()[index];
    }

    /// <summary>
    /// Each class's target size is its largest count in any chosen pattern times NUM_CHUNKS, plus
    /// 20 if a GE_Spawn event references it. Example: a maximum of 4 for a referenced class gives 4
    /// × 12 + 20 = 68. Existing pooled objects count toward the target, so only the shortfall is
    /// created.
    /// </summary>
    IEnumerator PreSpawnBuildingBuckets( bool delayed, int forStage, List<PatternSelection> toCache )
    {
        if( delayed )
        {
            yield return null;
        }
        WorldStage stage = stageCaches[stageCacheIndex];

        int numClasses = worldDef.ObjectDefinitions.Count;
        int[] maxClassCounts = new int[numClasses];
        List<ChunkSpawnPattern> patterns = Patterns();
        for (int i = 0; i < toCache.Count; ++i)
        {
            PatternSelection selection = toCache[i];
            ChunkSpawnPattern pattern = patterns[selection.patternIdx];
            if(pattern == null)
			{
				Debug.LogError("pattern choice was null at index " + selection.patternIdx);
				continue;
			}
			if(pattern.mClassCounts == null)
			{
				Debug.LogError("pattern class counts choice was null at index " + selection.patternIdx);
				continue;
			}
			for (int iCount = 0; iCount < pattern.mClassCounts.Length; iCount++)
            {
                if (pattern.mClassCounts[iCount] > maxClassCounts[iCount])
                {
                    maxClassCounts[iCount] = pattern.mClassCounts[iCount];
                }
            }
        }

		float spawnedComplexity = 0.0F;
		for (int iClass = 0; iClass < numClasses; ++iClass)
		{
			bool needExtraPrespawn = extraSpawnAmounts.ContainsKey(iClass);
			int additionalAmt = needExtraPrespawn ? 20 : 0;
			int numToSpawn = maxClassCounts[iClass] * NUM_CHUNKS + additionalAmt;
			BuildingPool pool = mBuildingPoolBuckets[iClass];
			int failures = 0;
			while (pool.mPool.Count < numToSpawn)
			{
				while (pool.mPool.Count < numToSpawn)
				{
					//Create a new one
					SpawnObjectScriptBase building = null;

					building = SpawnNewBuilding(iClass, RECYCLE_LOC + new Vector3(0, pool.mPool.Count*300.0F, 1000.0F*iClass), Quaternion.identity);
					
					if (!building)
                    {
                        Debug.LogError("Error: Couldn't spawn a building for class index " + iClass);
						failures++;
                        // Stops the whole pre-spawn once failures exceed the target, leaving the
                        // stage not flagged as pre-spawned.
                        if (failures > numToSpawn)
                        {
                            yield break;
                        }
                    }
					    // Add to the list of stuff to be recycled later
					else
					{
						if(worldDef.ObjectDefinitions[iClass].complexity != building.complexity)
						{
							Debug.Log("Discrepancy in object complexity. Object def: " + worldDef.ObjectDefinitions[iClass].complexity + ". building: " + building.complexity + "name: " + building.name, building.gameObject);	
						}
						spawnedComplexity += worldDef.ObjectDefinitions[iClass].complexity;
						RecycleBuildingIntoBucket(building, iClass, false, false);
                        
						if(delayed && spawnedComplexity >= 3)
						{
							spawnedComplexity = 0;
							yield return null;
						}
					}
				}
			}
		}

		// Only a non-negative stage index marks the cache as pre-spawned.
		if (forStage > -1)
        {
            stage.bPreSpawned = true;
        }

		yield return null;
    }
	
	/// <summary>
	/// Places one 64-cell row of the chunk's pattern. Example: row 3 covers cell indices 192 to
	/// 255. The walk starts at the row's first entry and stops at the first entry belonging to a
	/// later row, so entries for one row are expected to be contiguous in cell order.
	/// </summary>
	public void SpawnRowFromPattern( int gridX, int gridY, int row, WorldStage stage, int chunkIndex )
	{
		int subGridSubDiv = mChunkSubgridSubdivisions;
		int minIdx = subGridSubDiv*row;
		int maxIdx = minIdx + subGridSubDiv;
		int patternIdx   = mChunks[chunkIndex].mPatternIdx;
		if( patternIdx < 0 || patternIdx >= Patterns().Count )
		{
			Debug.LogError("Chosen pattern index was out of range. index: " + patternIdx);
			return;
		}
		ChunkSpawnPattern chunkPattern = Patterns()[patternIdx];
		int spawnInfoIdx = SpawnPatternUtils.FindRowStartIdx( chunkPattern, row );
		if( spawnInfoIdx < 0 )
		{
			//there were no spawn objects for this row, just return
			return;
		}
		
		Vector3 worldPosStart = new Vector3(GridSize()*gridX, 0, GridSize()*gridY);
		while( spawnInfoIdx < chunkPattern.spawnObjects.Count )
		{
			SpawnObjectInfo spawnInfo   = chunkPattern.spawnObjects[spawnInfoIdx];
			int      iObjectToSpawn	= spawnInfo.classIdx;
			int      nextSpawnPoint 	= spawnInfo.gridIdx;
			bool     disabled		= spawnInfo.disabled;

		    if(nextSpawnPoint >= maxIdx)
		    {
		    	break;
		    }
		    else if(iObjectToSpawn < 0 || iObjectToSpawn >= worldDef.ObjectDefinitions.Count || disabled)
		    {
				//skip this one
		    	++spawnInfoIdx;
			}
			else
		    {
		    	SpawnObjectInfo objectToSpawnInfo   = worldDef.ObjectDefinitions[iObjectToSpawn];
				
				// World position combines the cell index, the chunk's corner and the definition's
				// offset.
				Vector3 position    = WorldEditor.GetWorldPosition(nextSpawnPoint, worldPosStart) + objectToSpawnInfo.offset.ToVector();
				Quaternion rotation = Quaternion.Euler(objectToSpawnInfo.rotation.ToVector());                
		    	SpawnObjectScriptBase building = GetBuildingFromBucket(iObjectToSpawn, position, rotation);

		    	if( building == null )
				{
					Debug.LogError("Error: couldn't get building from bucket. Object ID: " + 
						objectToSpawnInfo.id);
					// A failed fetch abandons the rest of this row; the caller still advances
					// nextSpawnRow.
					break;
				}
				
				// This counter is the per-frame object budget checked by UpdateChunkSpawning.
				buildingsSpawnedThisFrame++;

	            building.spawnedChunkIdx = chunkIndex;
	            mChunks[chunkIndex].activeBuildings.mPool.Push(building);
            	
                ++spawnInfoIdx;
			}
		}
	}

    /// <summary>
    /// Linear search through every bucket.
    /// </summary>
    public bool ObjectIsInPool(SpawnObjectScriptBase obj)
    {
        foreach (BuildingPool pool in mBuildingPoolBuckets)
        {
            if (pool.mPool.Contains(obj))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gathers the player, sun, ground, horizon, active root-level cleanup objects, sky score texts
    /// and active clouds, and shifts them back along x by whole chunks so cell alignment is kept.
    /// Example: x 23500 with GridSize 5000 moves everything by −20000, to x 3500, and lowers
    /// mPlayerGridX by 4. Pooled and chunk buildings are not in the list.
    /// </summary>
    private void TeleportEverythingToOrigin()
    {
        GameState state = GameState.Instance();
        teleportListHelper.Clear();
        teleportListHelper.Add(mPlayer.transform);
        teleportListHelper.Add(state.sunPivot.transform);
        teleportListHelper.Add(state.mGroundObject.transform);

        teleportListHelper.Add(state.mHorizonRoot.transform);
        for (int i = 0; i < mRoundCleanupObjects.Count; ++i)
        {
            GameObject roundObj = mRoundCleanupObjects[i];
            if (roundObj != null && roundObj.transform.parent == null && roundObj.activeInHierarchy && !teleportListHelper.Contains(roundObj.transform))
            {
                teleportListHelper.Add(roundObj.transform);
            }
        }
        
        for (int i = 0; i < skyScoreData.Count; ++i)
        {
            if (skyScoreData[i] != null)
            {
                teleportListHelper.Add(skyScoreData[i].gameObject.transform);
            }
        }
        
        // Rotates the queue through itself once so each cloud is listed while the queue keeps its
        // order.
        int cloudQueueCount = mActiveClouds.Count;
        for (int i = 0; i < cloudQueueCount; ++i)
        {
            Cloud c = mActiveClouds.Dequeue();
            teleportListHelper.Add(c.transform);
            mActiveClouds.Enqueue(c);
        }
        
        float posX = mPlayer.transform.position.x;

        //move player, lights, objects, etc back to as close to the origin as possible
        int gridsToTeleport = (int)(posX / GridSize());
        float distToTeleport = -gridsToTeleport * GridSize();
        
        if( Debug.isDebugBuild )
        {
            Debug.Log("Teleporting " + teleportListHelper.Count + " objects to origin..");
        }
        
        for( int i = 0; i < teleportListHelper.Count; ++i )
        {
            teleportListHelper[i].Translate(distToTeleport, 0, 0, Space.World);
        }

        teleportedDistanceTotal += -distToTeleport;
        mPlayerGridX -= gridsToTeleport;
    }
}
