using System;
using System.Collections.Generic;

public enum ItemID
{
	Unset = 0,
	Ability_Magnet,
	Ability_Magnet2,
	Pickup_SpeedBoost
}

/// <summary>What the player has unlocked and what is equipped.</summary>
[Serializable]
public class PlayerCurrentStats
{
	public List<ItemID> mUnlockedItems = new List<ItemID>();
	public List<ItemID> mEquippedItems = new List<ItemID>();
}

/// <summary>The rules read from a player's stats.</summary>
public class PlayerStats
{
	public bool IsItemUnlocked(PlayerCurrentStats stats, ItemID id)
	{
		return stats.mUnlockedItems.Contains(id);
	}

	/// <summary>An ability counts when it is unlocked and equipped.</summary>
	public bool IsAbilityActive(PlayerCurrentStats stats, ItemID id)
	{
		return IsItemUnlocked(stats, id) && stats.mEquippedItems.Contains(id);
	}
}

/// <summary>How the world's player flies.</summary>
[Serializable]
public class PlayerDefinition
{
	public float startSpeed = 1000.0f;
	public float speedIncreasePerStage = 100.0f;
	public float strafeSpeed = 500.0f;
}

/// <summary>The round's pickup counts, indexed by Powerup.PowerupType.</summary>
public class RoundStats
{
	public int[] mPowerupCounts = new int[Enum.GetNames(typeof(Powerup.PowerupType)).Length];
}
