using UnityEngine;

/// <summary>
/// Projects an object's shadow onto the ground plane from the sun light; the drawing is the
/// renderer's.
/// </summary>
public class PlaneShadow : MonoBehaviour
{
	public Camera cam;
	public Light theLight;
	public Transform plane;
	public Renderer objToProjectRenderer;
}
