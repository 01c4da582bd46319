using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// A world: the objects it spawns, its chunk patterns, game events and settings. Finished
/// loading once, by GameState, before its first round.
/// </summary>
[Serializable]
public class WorldDefinition
{
	public List<SpawnObjectInfo> ObjectDefinitions = new List<SpawnObjectInfo>();
	public SpawnPatternCollection patterns = new SpawnPatternCollection();
	public GameEventCollection gameEvents = new GameEventCollection();
	public PlayerDefinition playerDef = new PlayerDefinition();

	public bool showHorizon = true;
	public bool groundIsWater;
	public bool showGround = true;
	public bool hasBakedReflections;
	public bool spawnClouds;
	public bool alwaysSpawnClouds;
	public float cloudDensity = 1.0f;
	/// <summary>0: stages last mDefaultStageTime; above 0: that many blocks; -1: endless.</summary>
	public int stageLengthOverride;

	[NonSerialized]
	public bool fullyLoaded;

	public int GetSpawnObjectIndex(string id)
	{
		return ObjectDefinitions.FindIndex(def => def.id == id);
	}

	/// <summary>A pooled object goes back to its template's scale.</summary>
	public void ResetSpawnObject(SpawnObjectScriptBase obj, SpawnObjectInfo def)
	{
		obj.myTransform.localScale = def.prefab.transform.localScale;
	}

	/// <summary>Folds the object's scale into its colliders' sizes and sets its scale back to one.</summary>
	public static void BakeObjectScale(GameObject go)
	{
		Vector3 scale = go.transform.localScale;
		float largest = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
		foreach (Collider c in go.GetComponentsInChildren<Collider>())
		{
			BoxCollider box = c as BoxCollider;
			SphereCollider sphere = c as SphereCollider;
			CapsuleCollider capsule = c as CapsuleCollider;
			if (box)
			{
				box.center = Vector3.Scale(box.center, scale);
				box.size = Vector3.Scale(box.size, scale);
			}
			else if (sphere)
			{
				sphere.center = Vector3.Scale(sphere.center, scale);
				sphere.radius *= largest;
			}
			else if (capsule)
			{
				capsule.center = Vector3.Scale(capsule.center, scale);
				capsule.radius *= largest;
				capsule.height *= Mathf.Abs(scale.y);
			}
		}
		go.transform.localScale = Vector3.one;
	}

	/// <summary>
	/// Gives each template its class index and dynamic flag, sorts each pattern's objects by grid
	/// index and counts them per class.
	/// </summary>
	public void FinishLoading()
	{
		for (int i = 0; i < ObjectDefinitions.Count; ++i)
		{
			SpawnObjectInfo def = ObjectDefinitions[i];
			SpawnObjectScriptBase template = def.prefab.GetComponent<SpawnObjectScriptBase>();
			template.classIdx = i;
			def.isDynamic = template.IsDynamic();
			template.SetupTemplate_WorldLoaded();
		}

		foreach (ChunkSpawnPattern pattern in patterns.mPatterns)
		{
			pattern.spawnObjects.Sort((a, b) => a.gridIdx.CompareTo(b.gridIdx));
			pattern.mClassCounts = new int[ObjectDefinitions.Count];
			foreach (SpawnObjectInfo placed in pattern.spawnObjects)
			{
				if (placed.classIdx >= 0 && placed.classIdx < ObjectDefinitions.Count && !placed.disabled)
					pattern.mClassCounts[placed.classIdx]++;
			}
		}

		fullyLoaded = true;
	}
}

/// <summary>A spawnable object's definition, and an object placed inside a pattern.</summary>
[Serializable]
public class SpawnObjectInfo
{
	public string id;
	public GameObject prefab;
	public int classIdx = -1;
	public int gridIdx;
	public bool disabled;
	public SerializableVector3 offset = new SerializableVector3();
	public SerializableVector3 rotation = new SerializableVector3();
	public bool noCollision;
	public bool isDynamic;
	public float complexity = 1.0f;
}

[Serializable]
public class SerializableVector3
{
	public float x;
	public float y;
	public float z;

	public Vector3 ToVector()
	{
		return new Vector3(x, y, z);
	}
}

[Serializable]
public class PowerupPrefabInfo
{
	public GameObject Prefab;
	public ItemID mRequiredItemUnlock = ItemID.Unset;
	public float mMinDistanceBetween;
	public int mMinStage;
	/// <summary>-1: no upper stage limit.</summary>
	public int mMaxStage = -1;
	public float mFrequency = 1.0f;
}
