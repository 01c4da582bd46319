using System.Collections.Generic;

/// <summary>
/// The UI strings, with RTSInput's [BTN_...] tokens replaced by the current bindings.
/// </summary>
public static class StringManager
{
	static Dictionary<string, string> mStrings = new Dictionary<string, string> {
		{ "PressStart", "Press [BTN_ACTION] to fly" },
		{ "Back", "[BTN_MENUBACK] Back" },
		{ "Select", "[BTN_MENUACTION] Select" },
		{ "ChangePage", "[BTN_MENUPAGELEFT] [BTN_MENUPAGERIGHT] Change page" } };
	static Dictionary<string, string> mReplacements = new Dictionary<string, string>();
	static Dictionary<string, string> mProcessed = new Dictionary<string, string>();

	public static void SetReplacement(string token, string text)
	{
		mReplacements[token] = text;
	}

	public static void ProcessStringReplacements()
	{
		mProcessed.Clear();
		foreach (KeyValuePair<string, string> s in mStrings)
		{
			string text = s.Value;
			foreach (KeyValuePair<string, string> r in mReplacements)
				text = text.Replace(r.Key, r.Value);
			mProcessed[s.Key] = text;
		}
	}

	/// <summary>The processed string (the raw one before any processing); the id when unknown.</summary>
	public static string GetString(string id)
	{
		string text;
		if (mProcessed.TryGetValue(id, out text) || mStrings.TryGetValue(id, out text))
			return text;
		return id;
	}
}
