using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// The objects placed in one chunk, each at a grid index (row * 64 + column), sorted by grid
/// index once the world has loaded.
/// </summary>
[Serializable]
public class ChunkSpawnPattern
{
	public List<SpawnObjectInfo> spawnObjects = new List<SpawnObjectInfo>();
	/// <summary>Placed objects per object definition index.</summary>
	public int[] mClassCounts;
	/// <summary>-1: the pattern only follows another one in a sequence.</summary>
	public int mMinStage;
	/// <summary>-1: no upper stage limit.</summary>
	public int mMaxStage = -1;
	public float mStageFrequency = 1.0f;
	/// <summary>The pattern that must follow this one in the next chunk, -1 for none.</summary>
	public int nextPatternIdx = -1;
	public byte[] mSpawnFootprint;
}

[Serializable]
public class SpawnPatternCollection
{
	public List<ChunkSpawnPattern> mPatterns = new List<ChunkSpawnPattern>();
}

public static class SpawnPatternUtils
{
	public static float mGridSize = 5000;

	/// <summary>Index of the first spawn object in the row, -1 if the row holds none.</summary>
	public static int FindRowStartIdx(ChunkSpawnPattern pattern, int row)
	{
		int subdivisions = WorldSpawnManager.mChunkSubgridSubdivisions;
		return pattern.spawnObjects.FindIndex(o => o.gridIdx >= row * subdivisions && o.gridIdx < (row + 1) * subdivisions);
	}
}

public static class WorldEditor
{
	/// <summary>The chunk start moved by the grid index's row along x and column along z.</summary>
	public static Vector3 GetWorldPosition(int gridIdx, Vector3 chunkStart)
	{
		int subdivisions = WorldSpawnManager.mChunkSubgridSubdivisions;
		float cellWidth = SpawnPatternUtils.mGridSize / subdivisions;
		return chunkStart + new Vector3((gridIdx / subdivisions) * cellWidth, 0, (gridIdx % subdivisions) * cellWidth);
	}
}
