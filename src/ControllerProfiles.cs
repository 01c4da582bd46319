using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// A known gamepad: the joystick names it reports, its default bindings (generic names, any pad)
/// and the images its buttons show in the UI.
/// </summary>
public class ControllerProfile
{
	// The rebindable actions; every DefaultMapping holds each of them.
	public static readonly string[] Actions = { "Action", "MenuAction", "MenuBack", "Pause", "Left", "Right", "Up",
		"Down", "Screenshot", "MenuPageLeft", "MenuPageRight", "CameraToggle", "VRCamReset" };

	public string ID;
	public string HumanReadableName;
	public string[] JoystickNames;
	public Dictionary<string, string> DefaultMapping;
	public Dictionary<string, string> ButtonImages = new Dictionary<string, string>();

	/// <summary>Button numbers per action; images[i] is the image of JoystickButton i.</summary>
	public ControllerProfile(string id, string name, string[] joystickNames, int action, int back, int pause,
		int screenshot, int pageLeft, int pageRight, int cameraToggle, int vrCamReset, params string[] images)
	{
		ID = id;
		HumanReadableName = name;
		JoystickNames = joystickNames;
		// Left stick: axis 1 left/right, axis 2 up (negative) / down (positive)
		DefaultMapping = new Dictionary<string, string> {
			{ "Action", Btn(action) }, { "MenuAction", Btn(action) }, { "MenuBack", Btn(back) },
			{ "Pause", Btn(pause) }, { "Left", "Joy Axis 1-" }, { "Right", "Joy Axis 1+" },
			{ "Up", "Joy Axis 2-" }, { "Down", "Joy Axis 2+" }, { "Screenshot", Btn(screenshot) },
			{ "MenuPageLeft", Btn(pageLeft) }, { "MenuPageRight", Btn(pageRight) },
			{ "CameraToggle", Btn(cameraToggle) }, { "VRCamReset", Btn(vrCamReset) } };
		for (int i = 0; i < images.Length; i++)
			ButtonImages[Btn(i)] = images[i];
	}

	static string Btn(int i)
	{
		return "JoystickButton" + i;
	}
}

public static class ControllerProfiles
{
	static ControllerProfile[] mProfiles = {
		new ControllerProfile("XBOX360", "Xbox 360 Controller",
			new string[] { "Controller (XBOX 360 For Windows)", "Xbox 360 Wired Controller" },
			0, 1, 7, 6, 4, 5, 3, 9,
			"xbox_a", "xbox_b", "xbox_x", "xbox_y", "xbox_lb", "xbox_rb", "xbox_back", "xbox_start", "xbox_ls", "xbox_rs"),
		new ControllerProfile("PS4", "PlayStation 4 Controller", new string[] { "Wireless Controller" },
			1, 2, 9, 8, 4, 5, 3, 11,
			"ps4_square", "ps4_cross", "ps4_circle", "ps4_triangle", "ps4_l1", "ps4_r1", "ps4_l2", "ps4_r2",
			"ps4_share", "ps4_options", "ps4_l3", "ps4_r3")
	};

	public static string GetPlayerJoystickName()
	{
		foreach (string name in Input.GetJoystickNames())
			if (!string.IsNullOrEmpty(name))
				return name;
		return "None";
	}

	public static ControllerProfile GetProfileByID(string id)
	{
		return Array.Find(mProfiles, p => p.ID == id);
	}

	public static ControllerProfile GetProfileForJoystick(string name)
	{
		return Array.Find(mProfiles, p => Array.IndexOf(p.JoystickNames, name) >= 0);
	}

	public static Dictionary<string, string> GetDefaultMappingForProfile(ControllerProfile p)
	{
		return p.DefaultMapping;
	}

	/// <summary>A joystick binding naming one pad ("Joystick1Button3") becomes the any-pad one ("JoystickButton3").</summary>
	public static void RestrictToGenericJoystickButtons()
	{
		foreach (string action in ControllerProfile.Actions)
		{
			string binding = cInput.GetText(action, 2);
			string generic = Regex.Replace(binding, @"^Joystick\d+Button(\d+)$", "JoystickButton$1");
			if (generic != binding)
				cInput.ChangeKey(action, cInput.GetText(action, 1), generic);
		}
	}

	/// <summary>The text a label shows for a pad button: its image, else the binding or nothing.</summary>
	public static string GetUIImageForProfile(ControllerProfile p, string binding, bool bindingIfNoImage)
	{
		string image;
		if (p != null && p.ButtonImages.TryGetValue(binding, out image))
			return image;
		return bindingIfNoImage ? binding : "";
	}
}
