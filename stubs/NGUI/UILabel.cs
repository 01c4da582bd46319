// Stand-in for the NGUI UI package: a text label.
using UnityEngine;

public class UILabel : MonoBehaviour
{
	public string text;
}
