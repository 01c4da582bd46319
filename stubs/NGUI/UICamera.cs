// Stand-in for the NGUI UI package: the input switches and the selected object.
using UnityEngine;

public class UICamera : MonoBehaviour
{
	public static bool disableInput;
	public static bool inputHasFocus;
	public static GameObject selectedObject;
}
