/*
 * Sets up and reads input for the keyboard plus one joystick, using cInput bindings and controller
 * profiles. InitializeInput runs once: it records the connected joysticks, builds default bindings
 * through InitDefaultInputs, which uses a saved or detected profile's button mapping as the
 * secondary binding alongside fixed keyboard keys, and clears Escape as primary for MenuBack and
 * Pause. TestHotPlug compares the joystick count with the recorded one, and on a change
 * TestForNewController may pause the game and offer to open the controller options.
 * UpdateUIControllerStrings turns the current bindings into text tokens, and GetAxis caches each
 * axis value per frame and merges optional alternate axes.
 */
using UnityEngine;
using System.Collections.Generic;

public class RTSInput : MonoBehaviour
{	
	/// <summary>
	/// Tokens in UI text that UpdateUIControllerStrings replaces with a bound key name or a
	/// profile's button image.
	/// </summary>
	public const string BTN_MENUBACK_STRING = "[BTN_MENUBACK]";
	public const string BTN_MENUACTION_STRING = "[BTN_MENUACTION]";
	public const string BTN_ACTION_STRING = "[BTN_ACTION]";
	public const string BTN_MENUPAGELEFT_STRING = "[BTN_MENUPAGELEFT]";
	public const string BTN_MENUPAGERIGHT_STRING = "[BTN_MENUPAGERIGHT]";

	// Cache of axis inputs we've already queried this frame
	private static int axisCacheLastFrame = 0;
	/// <summary>
	/// A cached axis value with the Time.frameCount it was read on; it is used only on that same
	/// frame.
	/// </summary>
	private struct AxisCacheValue
	{
		public float val;
		public int cacheFrame;
	}
	private static Dictionary<string, AxisCacheValue> axisCache = new Dictionary<string, AxisCacheValue>();

	/// <summary>
	/// Names of extra cInput axes that GetAxis adds into Horiz and Vert; null turns them off.
	/// </summary>
	public static string altHorizAxis = null;
	public static string altVertAxis = null;

	// Currently connected joysticks
	private static string[] joysticks;

	/// <summary>
	/// Profile chosen by SetControllerProfile; null means keyboard-style UI strings and [ESC] shown
	/// for MenuBack.
	/// </summary>
	private static ControllerProfile currentProfile = null;

    /// <summary>
    /// Builds a generic button name, e.g. btn 3 gives JoystickButton3.
    /// </summary>
    private static string JoyBtn(int joystickIdx, int btn)
	{
		return "JoystickButton" + btn;
	}

	/// <summary>
	/// Index 0 yields the form without a joystick number, e.g. (0, 2, true) gives Joy Axis 2+,
	/// while (1, 2, false) gives Joy1 Axis 2-.
	/// </summary>
	private static string JoyAxis(int joystickIdx, int axisNum, bool positiveAxis)
	{
		if(joystickIdx > 0)
		{
			if(positiveAxis)
				return "Joy" + joystickIdx + " Axis " + axisNum + "+";
			else
				return "Joy" + joystickIdx + " Axis " + axisNum + "-";
		}
		else
		{
			if(positiveAxis)
				return "Joy Axis " + axisNum + "+";
			else
				return "Joy Axis " + axisNum + "-";
		}
	}

	/// <summary>
	/// Every joystick binding starts as None and is filled only when a profile is found. A saved
	/// profile ID wins unless forceDetectJoystickProfile is set, in which case the saved choice is
	/// cleared and the profile is looked up from the player joystick name.
	/// </summary>
	public static void InitDefaultInputs(bool forceDetectJoystickProfile = false)
	{
		int activeIdx = 1;

		if (Platform.IsInitialized())
		{
			activeIdx = Platform.GetActiveControllerIndex();
		}

		string joyAction = "None";
		string joyMenuBack = "None";
		string joyPause = "None";
		string joyLeft = "None";
		string joyRight = "None";
		string joyUp = "None";
		string joyDown = "None";
		string joyMenuPageLeft = "None";
		string joyMenuPageRight = "None";
		string cameraToggle = "None";
		string vrCamReset = "None";

		ControllerProfile profile = null;

		if (forceDetectJoystickProfile)
		{
			// Saving None here makes the saved-profile read below return None, so detection runs
			// and a detected profile is saved.
			SetControllerProfile("None", false);
		}
		
		string playerJoy = ControllerProfiles.GetPlayerJoystickName();
		string[] joySticks = Input.GetJoystickNames();
		Debug.Log("Connected Joysticks: " + joySticks.Length);

		for (int i = 0; i < joySticks.Length; ++i)
			Debug.Log(joySticks[i]);
		
		// check if we already have a saved profile
		string existingProfile = PlayerPrefs.GetString("savedControllerProfile", "None");
		if (existingProfile != "None" && !forceDetectJoystickProfile)
		{
			profile = ControllerProfiles.GetProfileByID(existingProfile);
		}
		else if (playerJoy != "None")
		{
			profile = ControllerProfiles.GetProfileForJoystick(playerJoy);

			if (profile != null)
			{
				
				Debug.Log("Setting controller profile: " + profile.HumanReadableName + " for connected joystick: " + playerJoy);
			}
		}
		
		if (profile != null)
		{
			if (existingProfile == "None")
			{
				PlayerPrefs.SetString("savedControllerProfile", profile.ID);
			}
			
			// Passing false keeps ChangeKeys from running; the SetKey calls below set the bindings
			// instead.
			SetControllerProfile(profile.ID, false);
			// The mapping must hold all eleven names read below; a missing one throws
			// KeyNotFoundException.
			Dictionary<string,string> btnMappings = ControllerProfiles.GetDefaultMappingForProfile(profile);

			joyAction = btnMappings["Action"];
			joyMenuBack = btnMappings["MenuBack"];
			joyPause = btnMappings["Pause"];
			joyLeft = btnMappings["Left"];
			joyRight = btnMappings["Right"];
			joyUp = btnMappings["Up"];
			joyDown = btnMappings["Down"];
			joyMenuPageLeft = btnMappings["MenuPageLeft"];
			joyMenuPageRight = btnMappings["MenuPageRight"];
			cameraToggle = btnMappings["CameraToggle"];
			vrCamReset = btnMappings["VRCamReset"];
		}
		else
		{
			if (playerJoy != "None")
				Debug.Log("No profile found for joystick: " + playerJoy);
		}

		const string kbLeft = "LeftArrow";
		const string kbRight = "RightArrow";
		const string kbUp = "UpArrow";
		const string kbDown = "DownArrow";

        // Each action gets a keyboard primary and the joystick value as secondary;
        // UpdateUIControllerStrings reads index 2 for the joystick binding.
        cInput.SetKey("Left", kbLeft, joyLeft);
        cInput.SetKey("Right", kbRight, joyRight);
        cInput.SetKey("Up", kbUp, joyUp);
        cInput.SetKey("Down", kbDown, joyDown);

        // Each axis is built from a negative key then a positive key, so Left and Down give the
        // negative side.
        cInput.SetAxis("Horiz", "Left", "Right");
        cInput.SetAxis("Vert", "Down", "Up");

        cInput.SetKey("MouseUp", "Mouse Wheel Up");
        cInput.SetKey("MouseDown", "Mouse Wheel Down");

        cInput.SetAxis("MouseZoom", "MouseDown", "MouseUp");

        cInput.SetKey("Action", "Space", joyAction);
        // MenuAction shares the joystick action button with Action but uses Return on the
        // keyboard.
        cInput.SetKey("MenuAction", "Return", joyAction);
        cInput.SetKey("MenuBack", "None", joyMenuBack);
		cInput.SetKey("Pause", "None", joyPause);
        cInput.SetKey("Screenshot", "Slash");
        cInput.SetKey("MenuPageLeft", "LeftBracket", joyMenuPageLeft);
        cInput.SetKey("MenuPageRight", "RightBracket", joyMenuPageRight);
		cInput.SetKey("CameraToggle", "C", cameraToggle);
		cInput.SetKey("VRCamReset", "R", vrCamReset);
	}

	// Use this for initialization
	public static void InitializeInput ()
	{
		// Must run before TestHotPlug, which reads the joystick array stored here.
		Debug.Log("InitializeInput");
		
		joysticks = Input.GetJoystickNames();

		cInput.useGenericJoysticks = true;
		// Lets one joystick button back both Action and MenuAction, as InitDefaultInputs binds
		// them.
		cInput.allowDuplicates = true;

		// Configure cInput to use our controller, whether or not we have saved
		// configuration values.
		InitDefaultInputs();

		// there's a big Input Manager bug regarding generic joystick buttons vs the escape key.
		// having both bound creates a deferred bug that happens much later,
		// causing the escape key handling to sometimes get skipped.
		string menuBackBinding = cInput.GetText("MenuBack", 1);
		if(menuBackBinding == "Escape")
		{
			Debug.Log("Removing up 'escape' key binding for MenuBack...");
			// The secondary binding is kept, so only the keyboard slot is cleared.
			string secondaryMenuBackBinding = cInput.GetText("MenuBack", 2);
			cInput.ChangeKey("MenuBack", "None", secondaryMenuBackBinding);
		}
		if(cInput.GetText("Pause", 1) == "Escape")
		{
			Debug.Log("Removing 'escape' key binding for pause...");
			string secondaryPauseBinding = cInput.GetText("Pause", 2);
			cInput.ChangeKey("Pause", "None", secondaryPauseBinding);
		}

		ControllerProfiles.RestrictToGenericJoystickButtons();
	}

	/// <summary>
	/// Acts only when the player joystick name differs from the saved one, is not None and no
	/// dialog is open. The saved name is written only when none was stored, so a later different
	/// controller prompts again on each count change.
	/// </summary>
	public static void TestForNewController()
	{
		Debug.Log("Connected controller changed, configuring input...");
		
		string newPlayerJoy = ControllerProfiles.GetPlayerJoystickName();
		string savedJoystickName = PlayerPrefs.GetString("controllerProfile", "None");

		if (!string.Equals(newPlayerJoy, savedJoystickName) &&
			!string.Equals(newPlayerJoy, "None") &&
			!NGUIManager.Instance().DialogIsActive())
		{
			if (GameState.Instance().mCurrentState == CurrentGameState.GS_Playing)
			{
				GameState.Instance().SetPaused(true);
			}
			
			if (savedJoystickName == "None")
			{
				PlayerPrefs.SetString("controllerProfile", ControllerProfiles.GetPlayerJoystickName());
			}
			
			ControllerProfile profile = ControllerProfiles.GetProfileForJoystick(newPlayerJoy);
			// Unknown Profile is shown in the dialog text when no profile matches.
			string name = (profile != null) ? profile.ID : "Unknown Profile";
			
			
			
			NGUIManager.Instance().Dialog(	"New Controller Found!", 
			                         		"A new controller has been detected:\n" + newPlayerJoy + "\n Profile: " + name + "\n Configure controller?", 
			                         		DialogType.YES_NO,
			                         		GotoControllerMenu, null, null);
		}
	}

	/// <summary>
	/// Without a profile, tokens become white key-name text from the first set binding; with one,
	/// they become the profile's image for the secondary (joystick) binding.
	/// ProcessStringReplacements then applies them.
	/// </summary>
	public static void UpdateUIControllerStrings()
	{
		ControllerProfile profile = CurrentProfile();

		if (profile == null)
		{
			StringManager.SetReplacement(BTN_MENUBACK_STRING, GetStringReplacementForUICode("MenuBack"));
			StringManager.SetReplacement(BTN_MENUACTION_STRING, GetStringReplacementForUICode("MenuAction"));
			StringManager.SetReplacement(BTN_ACTION_STRING, GetStringReplacementForUICode("Action"));
			StringManager.SetReplacement(BTN_MENUPAGELEFT_STRING, GetStringReplacementForUICode("MenuPageLeft"));
			StringManager.SetReplacement(BTN_MENUPAGERIGHT_STRING, GetStringReplacementForUICode("MenuPageRight"));
		}
		else
		{
			StringManager.SetReplacement(BTN_ACTION_STRING,
              ControllerProfiles.GetUIImageForProfile(profile, cInput.GetText("Action", 2), true));

			 StringManager.SetReplacement(BTN_MENUBACK_STRING,
	              ControllerProfiles.GetUIImageForProfile(profile, cInput.GetText("MenuBack", 2), true));

			StringManager.SetReplacement(BTN_MENUACTION_STRING,
              ControllerProfiles.GetUIImageForProfile(profile, cInput.GetText("MenuAction", 2), true));

			StringManager.SetReplacement(BTN_MENUPAGELEFT_STRING,
             	 ControllerProfiles.GetUIImageForProfile(profile, cInput.GetText("MenuPageLeft", 2), true));

			StringManager.SetReplacement(BTN_MENUPAGERIGHT_STRING,
				ControllerProfiles.GetUIImageForProfile(profile, cInput.GetText("MenuPageRight", 2), true));

		}

		StringManager.ProcessStringReplacements();
	}

	/// <summary>
	/// Prefers the primary, then the secondary, treating empty and None as unset; e.g. primary None
	/// and secondary Space gives Space, and both unset gives UNBOUND.
	/// </summary>
	static string GetAnyKeyBinding(string actionName)
	{
		string firstOption = cInput.GetText(actionName, 1);
		string secondOption = cInput.GetText(actionName, 2);

		if (firstOption != string.Empty && firstOption != "None")
		{
			return firstOption;
		}
		else if (secondOption != string.Empty && secondOption != "None")
		{
			return secondOption;
		}
		else
		{
			return "UNBOUND";
		}
	}
	
	static string GetStringReplacementForUICode(string actionName)
	{
		// MenuBack shows [ESC] whenever no profile is set, whatever it is bound to; other actions
		// get color markup, e.g. [c][FFFFFF][Space][-][/c].
		if ((currentProfile == null) && actionName == "MenuBack")
		{
			return "[ESC]";
		}
		else
		{
			return "[c][FFFFFF][" + GetAnyKeyBinding(actionName) + "][-][/c]";
		}
	}
	
	/// <summary>
	/// Keeps each action's current primary and replaces the secondary from the mapping, which must
	/// hold all twelve names read here.
	/// </summary>
	static void ChangeKeys(Dictionary<string, string> mappings)
	{
		cInput.ChangeKey("Left", cInput.GetText("Left", 1), mappings["Left"]);
		cInput.ChangeKey("Right", cInput.GetText("Right", 1), mappings["Right"]);
		cInput.ChangeKey("Up", cInput.GetText("Up", 1), mappings["Up"]);
		cInput.ChangeKey("Down", cInput.GetText("Down", 1), mappings["Down"]);
		cInput.ChangeKey("MenuAction", cInput.GetText("MenuAction", 1), mappings["MenuAction"]);
		cInput.ChangeKey("MenuBack", cInput.GetText("MenuBack", 1), mappings["MenuBack"]);
		cInput.ChangeKey("Action", cInput.GetText("Action", 1), mappings["Action"]);
		cInput.ChangeKey("Pause", cInput.GetText("Pause", 1), mappings["Pause"]);
		cInput.ChangeKey("Screenshot", cInput.GetText("Screenshot", 1), mappings["Screenshot"]);
		cInput.ChangeKey("MenuPageLeft", cInput.GetText("MenuPageLeft", 1), mappings["MenuPageLeft"]);
		cInput.ChangeKey("MenuPageRight", cInput.GetText("MenuPageRight", 1), mappings["MenuPageRight"]);
		cInput.ChangeKey("CameraToggle", cInput.GetText("CameraToggle", 1), mappings["CameraToggle"]);
	}

	public static void SetDefaultMappingForController(string joystickName)
	{
		ControllerProfile profile = ControllerProfiles.GetProfileForJoystick(joystickName);
		if (profile != null)
		{
			ChangeKeys(profile.DefaultMapping);
		}
		
		UpdateUIControllerStrings();
	}
	
	/// <summary>
	/// Any ID without a profile, None included, resets all bindings and detects a profile afresh.
	/// </summary>
	public static void SetDefaultMappingForProfile(string profileName)
	{
		ControllerProfile profile = ControllerProfiles.GetProfileByID(profileName);
		if (profile != null)
		{
			Debug.Log("Set default map: " + profile.HumanReadableName);
			ChangeKeys(profile.DefaultMapping);
		}
		else
		{
			Debug.Log("RESET ALL INPUTS");

			// this is the case when profileName == "None"
			ResetAllInputs(true);
		}
			
		UpdateUIControllerStrings();
	}
	
	/// <summary>
	/// cInput.ResetInputs runs first so InitDefaultInputs rebuilds the bindings from scratch.
	/// </summary>
	public static void ResetAllInputs(bool forceDetectControllerProfile)
	{
		cInput.ResetInputs();
		InitDefaultInputs(forceDetectControllerProfile);
	}
	
	/// <summary>
	/// Passed as the dialog callback in TestForNewController: resets inputs with detection, opens
	/// the options screen and selects the btn_1 child of the first input button row.
	/// </summary>
	static void GotoControllerMenu()
	{
		ResetAllInputs(true);
		NGUIManager.Instance().screen_Options.EnableScreen();
		GameObject firstBtn = NGUIManager.Instance().screen_Options.inputButtonList.transform.GetChild(0).FindChild("btn_1").gameObject;
		NGUIManager.SetSelectedObject(firstBtn);
	}

	/// <summary>
	/// Returns 0 while UICamera disables input. A value cached this frame is returned even while
	/// input has focus; otherwise focus gives 0 without caching. Example: Horiz 0.8 plus an
	/// alternate 0.5 clamps to 1.
	/// </summary>
	public static float GetAxis(string axisName)
	{
		if (UICamera.disableInput)
			return 0.0f;

		int frame = Time.frameCount;

		// Attempt to read cache, accepting it only if it's from the current game frame.
		if(axisCache.ContainsKey(axisName))
		{
			AxisCacheValue val = axisCache[axisName];
			if(val.cacheFrame == frame)
			{
				return val.val;
			}
		}

		if (UICamera.inputHasFocus)
			return 0;
		
		// lookup the real action cache value
		float realVal = cInput.GetAxisRaw(axisName);
		
		// if we have an alternate axis mapping set, look that up too, then basically sum the two, clamped to be -1...1.
		if (axisName == "Horiz" && altHorizAxis != null)
		{
			realVal = Mathf.Clamp(realVal + cInput.GetAxisRaw(altHorizAxis), -1, 1);
		}
		if (axisName == "Vert" && altVertAxis != null)
		{
			realVal = Mathf.Clamp(realVal + cInput.GetAxisRaw(altVertAxis), -1, 1);
		}
		
		// update the cache
		AxisCacheValue newVal = new AxisCacheValue();
		newVal.val = realVal;
		newVal.cacheFrame = frame;
		if(!axisCache.ContainsKey(axisName))
		{
			axisCache.Add(axisName, newVal);
		}
		else
		{
			axisCache[axisName] = newVal;
		}
		
		return realVal;
	}
	
	
    /// <summary>
    /// Only a change in the number of connected joysticks triggers the check; the current list is
    /// stored either way.
    /// </summary>
    public static void TestHotPlug()
    {	
    	string[] curJoysticks = Input.GetJoystickNames();
	
    	if (joysticks.Length != curJoysticks.Length)
    	{
        	TestForNewController();
        }

    	joysticks = curJoysticks;
    }

	public static string CurrentProfileHumanReadableName()
	{
		return (currentProfile != null) ? currentProfile.HumanReadableName : "None";
	}

	public static string CurrentProfileID()
	{
		return (currentProfile != null) ? currentProfile.ID : "None";
	}
	
	/// <summary>
	/// Stores the profile, null for an unknown ID, and always saves the ID under
	/// savedControllerProfile, which InitDefaultInputs reads.
	/// </summary>
	public static void SetControllerProfile(string id, bool changeKeysNow = true)
	{
		currentProfile = ControllerProfiles.GetProfileByID(id);

		if (changeKeysNow)
		{
			SetDefaultMappingForProfile(id);
		}

		PlayerPrefs.SetString("savedControllerProfile", id);
	}

	public static ControllerProfile CurrentProfile()
	{
		return currentProfile;
	}
}
