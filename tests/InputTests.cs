/*
 * These tests drive RTSInput, ControllerProfiles and the controller dialog through a scene. Each
 * sets keys, axes or connected joysticks on Engine, steps frames, and then checks the results. The
 * checks cover axis values, cInput's binding text, the profile id kept in PlayerPrefs, and the
 * strings StringManager gives. Most tests step a frame after changing the joysticks and before
 * asserting. Pad detection, the new-pad dialog and axis caching all show up only across those
 * frames.
 */
using UnityEngine;
using Xunit;

public class InputTests : SceneTest
{
	/// <summary>
	/// The pad name that the tests expect to be mapped to the XBOX360 profile.
	/// </summary>
	const string XBOX = "Xbox 360 Wired Controller";

	static string Keys(string action)
	{
		// An unbound slot reads "None", so "Space/None" means only the keyboard slot is bound.
		return cInput.GetText(action, 1) + "/" + cInput.GetText(action, 2);
	}

	static string Saved()
	{
		// Gives "None" when nothing is stored under the key.
		return PlayerPrefs.GetString("savedControllerProfile", "None");
	}

	/// <summary>Holds the keys for a frame and reads the axis then.</summary>
	static float Held(string axis, params KeyCode[] keys)
	{
		// The keys are released after the read, so the next frame starts with none held.
		foreach (KeyCode k in keys)
			Engine.SetKey(k, true);
		Step();
		float value = RTSInput.GetAxis(axis);
		foreach (KeyCode k in keys)
			Engine.SetKey(k, false);
		return value;
	}

	[Fact]
	public void HeldKeysDriveTheAxesReadOncePerFrameAndNotWhileInputIsOff()
	{
		Assert.Equal(1, Held("Horiz", KeyCode.RightArrow));
		Assert.Equal("Space/None", Keys("Action"));
		// Released, but read already this frame.
		Assert.Equal(1, RTSInput.GetAxis("Horiz"));
		UICamera.disableInput = true;
		// disableInput gives 0 even though 1 is cached for this frame.
		Assert.Equal(0, RTSInput.GetAxis("Horiz"));
		UICamera.disableInput = false;
		Step();
		// On a new frame with no key held, the axis reads 0.
		Assert.Equal(0, RTSInput.GetAxis("Horiz"));

		// With focus in a text field an axis reads 0, uncached, unless read before in the frame.
		Engine.SetKey(KeyCode.UpArrow, true);
		UICamera.inputHasFocus = true;
		Assert.Equal(0, RTSInput.GetAxis("Vert"));
		UICamera.inputHasFocus = false;
		Assert.Equal(1, RTSInput.GetAxis("Vert"));
		UICamera.inputHasFocus = true;
		// Vert was already read unfocused in this frame, so the cached 1 wins over the focus.
		Assert.Equal(1, RTSInput.GetAxis("Vert"));
		UICamera.inputHasFocus = false;
	}

	[Fact]
	public void AltAxesAreAddedToTheirAxisAndClamped()
	{
		RTSInput.altHorizAxis = "MouseZoom";
		Engine.SetAxis("Mouse ScrollWheel", 1);
		// MouseZoom is added to Horiz: scroll 1 plus RightArrow's 1 gives 2, clamped to 1, and
		// LeftArrow's -1 plus 1 gives 0. Vert has no alt axis yet.
		Assert.Equal(1, Held("Horiz", KeyCode.RightArrow));
		Assert.Equal(0, Held("Horiz", KeyCode.LeftArrow));
		Assert.Equal(0, Held("Vert"));

		RTSInput.altVertAxis = "MouseZoom";
		Engine.SetAxis("Mouse ScrollWheel", -1);
		// Scroll -1 plus DownArrow's -1 gives -2, clamped to -1, and UpArrow's +1 cancels it to 0.
		Assert.Equal(-1, Held("Vert", KeyCode.DownArrow));
		Assert.Equal(0, Held("Vert", KeyCode.UpArrow));
	}

	[Fact]
	public void APadAtStartGetsItsProfilesMappingWhichIsSaved()
	{
		// The first joystick slot is empty and the second holds the Xbox pad.
		Engine.SetJoysticks("", XBOX);
		Engine.SetAxis("Joy Axis 1", -0.5f);
		Step(2);

		Assert.Equal("XBOX360", RTSInput.CurrentProfileID());
		Assert.Equal("XBOX360", Saved());
		Assert.Equal("Space/JoystickButton0", Keys("Action"));
		Assert.Equal("None/JoystickButton1", Keys("MenuBack"));
		// The stick's -0.5 reaches Horiz as it is, through the profile's mapping.
		Assert.Equal(-0.5f, RTSInput.GetAxis("Horiz"));
		// A pad present at start opens no new-pad dialog.
		Assert.False(scene.ui.DialogIsActive());
	}

	[Fact]
	public void ASavedProfileWinsOverThePadUnlessDetectionIsForced()
	{
		PlayerPrefs.SetString("savedControllerProfile", "PS4");
		Engine.SetJoysticks(XBOX);
		Step();
		// The saved PS4 profile is applied instead of the Xbox pad's, so Action goes on
		// JoystickButton1.
		Assert.Equal("Space/JoystickButton1", Keys("Action"));
		RTSInput.ResetAllInputs(false);
		Assert.Equal("PS4", RTSInput.CurrentProfileID());

		// Forced detection takes the connected pad's profile and saves it over PS4.
		RTSInput.InitDefaultInputs(true);
		Assert.Equal("XBOX360", RTSInput.CurrentProfileID());
		Assert.Equal("XBOX360", Saved());
		Assert.Equal("Space/JoystickButton0", Keys("Action"));

		// Forced with a pad of no profile: no profile is left current or saved.
		Engine.SetJoysticks("Generic USB Pad");
		RTSInput.ResetAllInputs(true);
		Assert.Equal("None", RTSInput.CurrentProfileID());
		Assert.Equal("None", Saved());
		Assert.Equal("Space/None", Keys("Action"));
	}

	[Fact]
	public void PadSpecificButtonsBecomeGenericKeepingTheKeyboardSlot()
	{
		Step();
		// Pad-numbered buttons lose their joystick number, while axis bindings such as "Joy2 Axis
		// 1-" stay as they are.
		cInput.ChangeKey("Action", "Space", "Joystick2Button3");
		cInput.ChangeKey("VRCamReset", "R", "Joystick12Button10");
		cInput.ChangeKey("Left", "LeftArrow", "Joy2 Axis 1-");
		ControllerProfiles.RestrictToGenericJoystickButtons();

		Assert.Equal("Space/JoystickButton3", Keys("Action"));
		Assert.Equal("R/JoystickButton10", Keys("VRCamReset"));
		Assert.Equal("LeftArrow/Joy2 Axis 1-", Keys("Left"));
	}

	[Fact]
	public void ASavedConfigurationReachesTheStartWithoutItsEscapeKeys()
	{
		cInput.ChangeKey("MenuBack", "Escape", "Joystick1Button3");
		cInput.ChangeKey("Pause", "Escape", "Joystick2Button6");
		Engine.SetJoysticks(XBOX);
		Step();

		// Escape leaves the keyboard slot of MenuBack and Pause, and their pad slots become
		// generic.
		Assert.Equal("None/JoystickButton3", Keys("MenuBack"));
		Assert.Equal("None/JoystickButton6", Keys("Pause"));
		Assert.Equal("Space/JoystickButton0", Keys("Action"));
	}

	[Fact]
	public void ANewPadOpensTheDialogOnceAndPausesPlay()
	{
		// Stepping first makes the pad arrive after start, unlike the start-up case.
		Step();
		Engine.SetJoysticks(XBOX);
		Step();

		Assert.True(scene.ui.DialogIsActive());
		Assert.Contains(XBOX + "\n Profile: XBOX360", scene.ui.DialogText);
		Assert.Equal(CurrentGameState.GS_Paused, game.mCurrentState);

		// After No, unplugging and replugging the same pad opens no second dialog.
		scene.ui.OnDialogButton("No");
		Engine.SetJoysticks();
		Step();
		Engine.SetJoysticks(XBOX);
		Step();
		Assert.False(scene.ui.DialogIsActive());
	}

	[Fact]
	public void YesResetsTheInputsAndOpensTheOptionsOnTheFirstButton()
	{
		PlayerPrefs.SetString("savedControllerProfile", "PS4");
		Step();
		Engine.SetJoysticks(XBOX);
		Step();
		// Yes replaces the saved PS4 with the new pad's profile and maps its buttons.
		scene.ui.OnDialogButton("Yes");

		Assert.Equal("Space/JoystickButton0", Keys("Action"));
		Assert.Equal("XBOX360", Saved());
		OptionsScreen options = scene.ui.screen_Options;
		Assert.True(options.gameObject.activeSelf);
		// The first binding row's slot-1 button gets the selection.
		Assert.Same(options.inputButtonList.transform.GetChild(0).FindChild("btn_1").gameObject, UICamera.selectedObject);
	}

	[Fact]
	public void NoDialogOverAnOpenOneAndNoPauseOutsidePlay()
	{
		Step();
		scene.ui.Dialog("Quit?", "", DialogType.YES_NO, null, null, null);
		Engine.SetJoysticks("Generic USB Pad");
		Step();
		// The open dialog keeps its title, and play is not paused.
		Assert.Equal("Quit?", scene.ui.DialogTitle);
		Assert.Equal(CurrentGameState.GS_Playing, game.mCurrentState);

		scene.ui.OnDialogButton("No");
		// In edit mode, a pad with no profile still opens the dialog, but the state stays as it
		// is.
		game.mCurrentState = CurrentGameState.GS_EditMode;
		Engine.SetJoysticks();
		Step();
		Engine.SetJoysticks("Generic USB Pad");
		Step();
		Assert.Contains("Profile: Unknown Profile", scene.ui.DialogText);
		Assert.Equal(CurrentGameState.GS_EditMode, game.mCurrentState);
	}

	[Fact]
	public void WithoutAProfileStringsShowKeysAndEscForBack()
	{
		Step();
		// Without a profile, the bound key's name is shown inside colour tags.
		Assert.Equal("Press [c][FFFFFF][Space][-][/c] to fly", StringManager.GetString("PressStart"));
		Assert.Equal("[ESC] Back", StringManager.GetString("Back"));

		// A key unbound shows the pad's binding, then UNBOUND.
		cInput.ChangeKey("MenuAction", "None", "JoystickButton0");
		cInput.ChangeKey("MenuPageLeft", "None", "None");
		RTSInput.UpdateUIControllerStrings();
		// With no keyboard key bound, MenuAction shows its pad binding. ChangePage, with both
		// slots unbound, starts with UNBOUND.
		Assert.Equal("[c][FFFFFF][JoystickButton0][-][/c] Select", StringManager.GetString("Select"));
		Assert.StartsWith("[c][FFFFFF][UNBOUND][-][/c] [", StringManager.GetString("ChangePage"));
	}

	[Fact]
	public void WithAProfileStringsShowItsButtonImages()
	{
		Engine.SetJoysticks(XBOX);
		Step();
		// The Xbox profile replaces key names with image names of its buttons.
		Assert.Equal("Press xbox_a to fly", StringManager.GetString("PressStart"));
		Assert.Equal("xbox_b Back", StringManager.GetString("Back"));
		Assert.Equal("xbox_lb xbox_rb Change page", StringManager.GetString("ChangePage"));
	}

	[Fact]
	public void SetControllerProfileSavesTheIdAndMapsItsButtons()
	{
		Step();
		RTSInput.SetControllerProfile("PS4");

		Assert.Equal("PS4", Saved());
		// PS4's mapping puts Action on JoystickButton1 and its strings use PS4 image names.
		Assert.Equal("Space/JoystickButton1", Keys("Action"));
		Assert.Equal("Press ps4_cross to fly", StringManager.GetString("PressStart"));
	}

	[Fact]
	public void TheNoneProfileResetsEveryInput()
	{
		Step();
		cInput.ChangeKey("Action", "C", "JoystickButton5");
		cInput.ChangeKey("Screenshot", "None", "None");
		RTSInput.SetDefaultMappingForProfile("None");

		// The None profile restores keyboard defaults as well, so C becomes Space again and the
		// unbound Screenshot becomes Slash.
		Assert.Equal("Space/None", Keys("Action"));
		Assert.Equal("Slash/None", Keys("Screenshot"));
	}

	[Fact]
	public void AControllersMappingChangesOnlyThePadSlot()
	{
		Step();
		cInput.ChangeKey("Action", "C", "None");
		RTSInput.SetDefaultMappingForController("Wireless Controller");
		// Wireless Controller maps only the pad slots: Action's is JoystickButton1 and Left's is
		// "Joy Axis 1-", while C stays.
		Assert.Equal("C/JoystickButton1", Keys("Action"));
		Assert.Equal("LeftArrow/Joy Axis 1-", Keys("Left"));

		RTSInput.SetDefaultMappingForController("Generic USB Pad");
		// A controller without a mapping leaves the bindings as they are.
		Assert.Equal("C/JoystickButton1", Keys("Action"));
	}
}
