using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>A node of the world's game event tree.</summary>
[Serializable]
public abstract class GameEventBase
{
	/// <summary>The events under this one; null for a leaf.</summary>
	public virtual List<GameEventBase> GetChildrenEvents()
	{
		return null;
	}

	/// <summary>Runs the event for an object that has just been spawned in the world.</summary>
	public abstract void Execute(SpawnObjectScriptBase source, int depth);
}

/// <summary>Events run when an object with spawnObjectID is spawned (the root group has none).</summary>
[Serializable]
public class GameEventGroup : GameEventBase
{
	public string spawnObjectID;
	public List<GameEventBase> events = new List<GameEventBase>();

	public override List<GameEventBase> GetChildrenEvents()
	{
		return events;
	}

	public override void Execute(SpawnObjectScriptBase source, int depth)
	{
		for (int i = 0; i < events.Count; ++i)
			events[i].Execute(source, depth + 1);
	}
}

[Serializable]
public class SpawnObjectRef
{
	public string objectID;
}

/// <summary>
/// Spawns an object from its bucket at the source plus an offset, attached to the source so that
/// it goes back to its bucket with it.
/// </summary>
[Serializable]
public class GE_Spawn : GameEventBase
{
	public SpawnObjectRef spawnObjRef = new SpawnObjectRef();
	public Vector3 offset;

	public override void Execute(SpawnObjectScriptBase source, int depth)
	{
		WorldSpawnManager sm = GameState.Instance().spawnManager;
		int classIdx = sm.worldDef.GetSpawnObjectIndex(spawnObjRef.objectID);
		if (classIdx < 0)
			return;
		SpawnObjectScriptBase spawned = sm.GetBuildingFromBucket(classIdx, source.myTransform.position + offset, Quaternion.identity, false);
		if (spawned == null)
			return;
		spawned.GE_SpawnID = spawnObjRef.objectID;
		sm.RegisterSpawnEventForObjectDef(spawnObjRef.objectID);
		spawned.myTransform.parent = source.myTransform;
		spawned.recycleSelfWhenParentRecycled = true;
	}
}

/// <summary>The world's game events.</summary>
[Serializable]
public class GameEventCollection
{
	public GameEventGroup rootGroup = new GameEventGroup();
}

public class GameEventStateManager
{
	private static GameEventStateManager mInstance = new GameEventStateManager();

	public static GameEventStateManager Instance()
	{
		return mInstance;
	}

	/// <summary>Runs every group of the world's event tree that belongs to the object's definition.</summary>
	public void ExecuteEventsForSpawnObject(SpawnObjectScriptBase obj, SpawnObjectInfo def, int depth)
	{
		Stack<GameEventBase> todo = new Stack<GameEventBase>();
		todo.Push(GameState.Instance().worldDef.gameEvents.rootGroup);
		while (todo.Count > 0)
		{
			GameEventBase ev = todo.Pop();
			GameEventGroup group = ev as GameEventGroup;
			if (group != null && group.spawnObjectID == def.id)
			{
				group.Execute(obj, depth);
				continue;
			}
			List<GameEventBase> children = ev.GetChildrenEvents();
			if (children != null)
			{
				for (int i = children.Count - 1; i >= 0; --i)
					todo.Push(children[i]);
			}
		}
	}
}
