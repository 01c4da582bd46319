/*
 * Only holds a Light reference and has no behaviour of its own.
 */
using UnityEngine;

public class SunPivot : MonoBehaviour
{
	public Light mSunLight;
}
