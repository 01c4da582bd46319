using UnityEngine;
using System;

/// <summary>
/// Base of every pooled world object. classIdx is set on the template when the world loads and
/// copied to its clones; the rest is per instance.
/// </summary>
public class SpawnObjectScriptBase : MonoBehaviour
{
	public int classIdx = -1;
	public float complexity = 1.0f;
	public bool noEarlyCull;

	[NonSerialized]
	public bool recycled;
	[NonSerialized]
	public int spawnedChunkIdx = -1;
	[NonSerialized]
	public string GE_SpawnID;
	[NonSerialized]
	public bool recycleSelfWhenParentRecycled;

	private Renderer[] mRenderers;
	private Collider[] mColliders;

	/// <summary>
	/// A property, not a field set in Awake: buildings made by SpawnNewBuilding never run
	/// SetupSpawnable, and Powerup's own Awake hides any base Awake.
	/// </summary>
	public Transform myTransform
	{
		get { return transform; }
	}

	public virtual bool IsDynamic()
	{
		return false;
	}

	public virtual void SetupTemplate_WorldLoaded()
	{
	}

	public virtual void OnSpawnedInWorld()
	{
	}

	/// <summary>
	/// An object that a game event attached to a parent goes back to its own bucket with the parent.
	/// </summary>
	public virtual void RecycledIntoPool()
	{
		if (recycleSelfWhenParentRecycled && !recycled)
		{
			GameState.Instance().spawnManager.RecycleBuildingIntoBucket(this, classIdx, true, false);
		}
	}

	public void SetupSpawnable()
	{
		mRenderers = GetComponentsInChildren<Renderer>();
		mColliders = GetComponentsInChildren<Collider>();
	}

	public void SetSpawnableActive(bool active)
	{
		gameObject.SetActive(active);
	}

	public void SetSpawnableActive_Renderers(bool active)
	{
		if (mRenderers == null)
			SetupSpawnable();
		for (int i = 0; i < mRenderers.Length; ++i)
			mRenderers[i].enabled = active;
	}

	public void SetSpawnableActive_Collision(bool active)
	{
		if (mColliders == null)
			SetupSpawnable();
		for (int i = 0; i < mColliders.Length; ++i)
			mColliders[i].enabled = active;
	}

	public void BroadcastRecycledIntoPool()
	{
		SpawnObjectScriptBase[] scripts = GetComponentsInChildren<SpawnObjectScriptBase>();
		for (int i = 0; i < scripts.Length; ++i)
			scripts[i].RecycledIntoPool();
	}
}
