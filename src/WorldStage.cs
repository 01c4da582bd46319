using UnityEngine;
using System.Collections.Generic;

/// <summary>The patterns chosen for a stage and whether its building pools are filled.</summary>
public class WorldStage
{
	public const int NUM_PATTERNS_PER_STAGE = 3;

	public bool bPreSpawned;
	public List<PatternSelection> mStageSpawnPatterns;

	public bool IsPreSpawned()
	{
		return bPreSpawned;
	}
}

/// <summary>A class, so that a chosen pattern's weight can be set in place.</summary>
public class PatternSelection
{
	public int patternIdx;
	public float patternWeight;

	public PatternSelection(int patternIdx, float patternWeight)
	{
		this.patternIdx = patternIdx;
		this.patternWeight = patternWeight;
	}
}

/// <summary>One grid cell of the world around the player, and the buildings placed in it.</summary>
public class SpawnedChunk
{
	public int gridX;
	public int gridY;
	public bool spawned;
	public BuildingPool activeBuildings;
	public int mSourceStage = -1;
	public int mPatternIdx = -1;
	public int spawnChunkID;
	public int nextSpawnRow;
}

public class BuildingPool
{
	public Stack<SpawnObjectScriptBase> mPool = new Stack<SpawnObjectScriptBase>();
}

public struct GridPoint
{
	public int x;
	public int y;

	public GridPoint(int x, int y)
	{
		this.x = x;
		this.y = y;
	}
}
