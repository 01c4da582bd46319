using UnityEngine;

public static class UserWorldPortal
{
	/// <summary>A round has started, so the player is no longer coming back from a portal world.</summary>
	public static void ResetRound()
	{
		GameState.Instance().returningFromPortalWorld = false;
	}
}
