/*
 * Drives the example world for 125 seconds of game time in 1/30 s steps. It posts three scores,
 * builds the scene and holds RightArrow for the first 3 s. At 20, 30, 35 and 60 s it plugs in a
 * pad, equips the magnet, requests a whizby and restarts the round, with one flag per event so
 * that each fires once. After every step it prints stage changes, new pickups and changed sky
 * score texts, prints a status line once a second, and ends by cleaning up the world.
 */
using System;
using System.Linq;
using Parse;
using UnityEngine;

/// <summary>
/// Plays the example world as the engine and the player would: about two minutes of frames at
/// 30 a second, with the keyboard, a pad plugged in mid-run, the magnet equipped and a restart.
/// </summary>
public static class Program
{
	const float FRAME = 1 / 30f;

	public static void Main()
	{
		// These scores are posted under WORLD_ID, the id GameState uses to fetch in-world
		// highscores.
		ParseScores.Post(ExampleScene.WORLD_ID, new ParseScore { playerName = "Ace", score = 12000, distance = 30000 });
		ParseScores.Post(ExampleScene.WORLD_ID, new ParseScore { playerName = "Bee", score = 8000, distance = 21000 });
		ParseScores.Post(ExampleScene.WORLD_ID, new ParseScore { playerName = "Cee", score = 3000, distance = 9000 });

		ExampleScene scene = ExampleScene.Build();
		GameState game = scene.game;
		WorldSpawnManager sm = scene.spawnManager;

		Engine.Step(FRAME);
		Print("UI strings (keyboard): " + UIStrings());
		Engine.SetKey(KeyCode.RightArrow, true);

		int stage = sm.CurrentStage();
		int[] pickups = new int[game.roundStats.mPowerupCounts.Length];
		int skyScores = 0;
		bool steering = true, padPlugged = false, magnet = false, whizby = false, restarted = false;
		// Reports fall at whole seconds, with nextReport going 1, 2, 3, so the first report comes
		// after the step that reaches 1 s.
		float nextReport = 1;
		while (Time.time < 125)
		{
			Engine.Step(FRAME);
			float t = Time.time;

			if (steering && t > 3)
			{
				steering = false;
				Engine.SetKey(KeyCode.RightArrow, false);
				Print("let go of RightArrow at z " + game.mPlayer.transform.position.z.ToString("F0"));
			}
			if (!padPlugged && t > 20)
			{
				padPlugged = true;
				PlugInPad(scene);
			}
			if (!magnet && t > 30)
			{
				magnet = true;
				EquipMagnet(scene);
			}
			if (!whizby && t > 35)
			{
				whizby = true;
				sm.PlayWhizby(game.mPlayer.transform.position + new Vector3(3000, 0, 0), 1.0f);
				Print("whizby asked to pass in 1 s");
			}
			if (!restarted && t > 60)
			{
				restarted = true;
				Print("restart the round");
				game.StartRound();
				// The baseline is reread after the restart, so a stage reset is not printed as a
				// stage change.
				stage = sm.CurrentStage();
			}

			if (sm.CurrentStage() != stage)
			{
				stage = sm.CurrentStage();
				Print("stage " + stage + " begins at x " + game.mPlayer.transform.position.x.ToString("F0"));
			}
			// A type is printed when its count rose this step, once per step even if it rose by
			// two. After a restart Player.StartRound zeroes the counts, so nothing prints, and the
			// copy below resyncs the snapshot.
			for (int i = 0; i < pickups.Length; ++i)
			{
				if (game.roundStats.mPowerupCounts[i] > pickups[i])
					Print("picked up " + (Powerup.PowerupType)i + " at x " + game.mPlayer.transform.position.x.ToString("F0"));
			}
			Array.Copy(game.roundStats.mPowerupCounts, pickups, pickups.Length);
			if (scene.SkyScores().Count != skyScores)
			{
				skyScores = scene.SkyScores().Count;
				foreach (FloatingScoreText text in scene.SkyScores())
					Print("sky score text \"" + text.GetComponent<TextMesh>().text + "\" at " + text.transform.position);
			}
			if (t >= nextReport)
			{
				nextReport += 1;
				Report(scene);
			}
		}

		sm.CleanupWorld(true);
		Print("left the mode: player " + (game.mPlayer ? "still there" : "gone") + ", sky texts " + scene.SkyScores().Count);
	}

	static void PlugInPad(ExampleScene scene)
	{
		Print("pad plugged in");
		// This name is in the XBOX360 profile's JoystickNames, so GetProfileForJoystick finds that
		// profile. The next step is where GameState.Update, which calls RTSInput.TestHotPlug each
		// frame, can notice it.
		Engine.SetJoysticks("Controller (XBOX 360 For Windows)");
		Engine.Step(FRAME);
		NGUIManager ui = scene.ui;
		Print("dialog \"" + ui.DialogTitle + "\": " + ui.DialogText.Replace("\n", " | ") + " (game " + scene.game.mCurrentState + ")");
		// OnDialogButton closes the dialog before it calls the yes callback.
		ui.OnDialogButton("Yes");
		Transform rows = ui.screen_Options.inputButtonList.transform;
		Print("options screen " + (ui.screen_Options.gameObject.activeSelf ? "open" : "closed") + ", " + rows.childCount + " rows:");
		for (int i = 0; i < rows.childCount; ++i)
		{
			Transform row = rows.GetChild(i);
			Print("  " + row.name + ": " + row.FindChild("btn_1").GetComponent<UILabel>().text + " / " + row.FindChild("btn_2").GetComponent<UILabel>().text);
		}
		Print("selected: " + UICamera.selectedObject.transform.parent.name + "/" + UICamera.selectedObject.name);
		RTSInput.UpdateUIControllerStrings();
		Print("UI strings (pad): " + UIStrings());
		ui.screen_Options.gameObject.SetActive(false);
		// Unpausing sets timeScale back to 1 and the state to GS_Playing; without this,
		// Player.Update would not move the ship.
		scene.game.SetPaused(false);
		Print("options screen closed, game " + scene.game.mCurrentState);
	}

	static void EquipMagnet(ExampleScene scene)
	{
		// First throws if no live coin has spawned by 30 s.
		Powerup spawned = Powerup.allSpawnedPowerups.First(p => p && p.mType == Powerup.PowerupType.PT_Coin);
		Print("magnet equipped; a coin's collider radius before: " + spawned.GetComponent<SphereCollider>().radius);
		scene.game.mStats.mUnlockedItems.Add(ItemID.Ability_Magnet);
		// Both lists are needed, since IsAbilityActive checks that the item is unlocked and
		// equipped.
		scene.game.mStats.mEquippedItems.Add(ItemID.Ability_Magnet);
		scene.spawnManager.NotifyAbilitiesChanged();
		Print("a coin's collider radius after: " + spawned.GetComponent<SphereCollider>().radius);
	}

	static string UIStrings()
	{
		return string.Join("; ", new[] { "PressStart", "Back", "Select", "ChangePage" }.Select(StringManager.GetString));
	}

	static void Report(ExampleScene scene)
	{
		GameState game = scene.game;
		Vector3 pos = game.mPlayer.transform.position;
		SpawnedChunk[] chunks = scene.Chunks();
		// Patterned chunks are the spawned ones with a pattern index of 0 or more. Active
		// buildings counts pool entries that exist and are not recycled. Each type name loses its
		// first three letters, so PT_Coin prints as Coin.
		Print(string.Format("stage {0}, x {1:F0}, z {2:F0}, distance {3:F0}, patterned chunks {4}, active buildings {5}, pickups {6}",
			game.spawnManager.CurrentStage(), pos.x, pos.z, game.mPlayer.Distance(),
			chunks.Count(c => c.spawned && c.mPatternIdx >= 0), chunks.Sum(c => c.activeBuildings.mPool.Count(b => b && !b.recycled)),
			string.Join(" ", Enum.GetNames(typeof(Powerup.PowerupType)).Select((n, i) => n.Substring(3) + "=" + game.roundStats.mPowerupCounts[i]))));
	}

	static void Print(string line)
	{
		// Time.time is padded to six characters with two decimals; for example, 3.5 prints as "
		// 3.50s".
		Console.WriteLine(string.Format("{0,6:F2}s  {1}", Time.time, line));
	}
}
