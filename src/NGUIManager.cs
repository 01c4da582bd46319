using UnityEngine;

public enum DialogType
{
	YES_NO
}

/// <summary>
/// The UI root: the options screen and one modal dialog at a time.
/// </summary>
public class NGUIManager : MonoBehaviour
{
	static NGUIManager mInstance;

	public OptionsScreen screen_Options;

	public string DialogTitle { get; private set; }
	public string DialogText { get; private set; }

	bool mDialogActive;
	System.Action mOnYes;
	System.Action mOnNo;
	System.Action mOnClose;

	public static NGUIManager Instance()
	{
		return mInstance;
	}

	void Awake()
	{
		mInstance = this;
	}

	public void Dialog(string title, string text, DialogType type, System.Action onYes, System.Action onNo, System.Action onClose)
	{
		DialogTitle = title;
		DialogText = text;
		mOnYes = onYes;
		mOnNo = onNo;
		mOnClose = onClose;
		mDialogActive = true;
	}

	public bool DialogIsActive()
	{
		return mDialogActive;
	}

	/// <summary>A dialog button: "Yes", "No", anything else closes. The dialog closes first.</summary>
	public void OnDialogButton(string answer)
	{
		mDialogActive = false;
		System.Action callback = answer == "Yes" ? mOnYes : answer == "No" ? mOnNo : mOnClose;
		if (callback != null)
			callback();
	}

	public static void SetSelectedObject(GameObject go)
	{
		UICamera.selectedObject = go;
	}
}
