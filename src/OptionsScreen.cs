using UnityEngine;

/// <summary>
/// The options screen: a list of the rebindable actions with their two bindings.
/// </summary>
public class OptionsScreen : MonoBehaviour
{
	public GameObject inputButtonList;

	public void EnableScreen()
	{
		gameObject.SetActive(true);

		Transform list = inputButtonList.transform;
		for (int i = list.childCount - 1; i >= 0; i--)
			Destroy(list.GetChild(i).gameObject);

		// One row per action, children "btn_1" / "btn_2" showing its two bindings
		foreach (string action in ControllerProfile.Actions)
		{
			GameObject row = new GameObject(action);
			row.transform.parent = list;
			for (int slot = 1; slot <= 2; slot++)
			{
				GameObject btn = new GameObject("btn_" + slot);
				btn.transform.parent = row.transform;
				btn.AddComponent<UILabel>().text = cInput.GetText(action, slot);
			}
		}
	}
}
