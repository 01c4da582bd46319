// A small stand-in for the cInput input-mapping package: named actions with two bindings each,
// and axes made of two actions, read from the engine's Input. A binding changed with ChangeKey is
// the player's saved configuration, kept in PlayerPrefs; SetKey sets an action's defaults and takes
// the saved bindings where that action has them.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class cInput
{
	public static bool useGenericJoysticks;
	public static bool allowDuplicates;

	// action -> { primary, secondary }; axis -> { negative action, positive action }
	static Dictionary<string, string[]> mKeys = new Dictionary<string, string[]>();
	static Dictionary<string, string[]> mAxes = new Dictionary<string, string[]>();

	public static void SetKey(string action, string primary, string secondary = "None")
	{
		string saved = PlayerPrefs.GetString(SavedKey(action), "");
		mKeys[action] = saved != "" ? saved.Split('\t') : new string[] { primary, secondary };
	}

	public static void SetAxis(string axis, string negativeAction, string positiveAction)
	{
		mAxes[axis] = new string[] { negativeAction, positiveAction };
	}

	public static void ChangeKey(string action, string primary, string secondary)
	{
		mKeys[action] = new string[] { primary, secondary };
		PlayerPrefs.SetString(SavedKey(action), primary + "\t" + secondary);
	}

	/// <summary>Forgets the bindings and the saved configuration.</summary>
	public static void ResetInputs()
	{
		foreach (string action in mKeys.Keys)
			PlayerPrefs.SetString(SavedKey(action), "");
		mKeys.Clear();
		mAxes.Clear();
	}

	static string SavedKey(string action)
	{
		return "cInput." + action;
	}

	/// <summary>Name of the binding in slot 1 or 2; "None" when unbound.</summary>
	public static string GetText(string action, int slot)
	{
		string[] keys;
		if (!mKeys.TryGetValue(action, out keys) || slot < 1 || slot > 2 || string.IsNullOrEmpty(keys[slot - 1]))
			return "None";
		return keys[slot - 1];
	}

	public static float GetAxisRaw(string axis)
	{
		string[] actions;
		if (!mAxes.TryGetValue(axis, out actions))
			return 0f;
		return ActionValue(actions[1]) - ActionValue(actions[0]);
	}

	static float ActionValue(string action)
	{
		return Math.Max(BindingValue(GetText(action, 1)), BindingValue(GetText(action, 2)));
	}

	static float BindingValue(string binding)
	{
		if (binding == "Mouse Wheel Up")
			return Math.Max(0f, Input.GetAxisRaw("Mouse ScrollWheel"));
		if (binding == "Mouse Wheel Down")
			return Math.Max(0f, -Input.GetAxisRaw("Mouse ScrollWheel"));
		// "Joy Axis 2+": the positive part of axis "Joy Axis 2"; "-" the negative part
		if (binding.EndsWith("+") || binding.EndsWith("-"))
		{
			float v = Input.GetAxisRaw(binding.Substring(0, binding.Length - 1));
			return Math.Max(0f, binding.EndsWith("+") ? v : -v);
		}
		KeyCode code;
		if (binding != "None" && Enum.TryParse<KeyCode>(binding, out code))
			return Input.GetKey(code) ? 1f : 0f;
		return 0f;
	}
}
