// Stand-in for the game engine's colliders and ray casts: bounds from the transform's position
// and scale, no rotation.
using System;

namespace UnityEngine
{
	public class Collider : Component
	{
		public bool enabled = true;
		public bool isTrigger;

		public Bounds bounds
		{
			// Unity's bounds enclose the collider as rotated, but this stub ignores rotation: the
			// box sits at the position plus the center scaled by lossyScale.
			get { return new Bounds(transform.position + Vector3.Scale(LocalCenter(), transform.lossyScale), LocalExtents(Scale()) * 2); }
		}

		internal virtual Vector3 LocalCenter()
		{
			return Vector3.zero;
		}

		internal virtual Vector3 LocalExtents(Vector3 scale)
		{
			return Vector3.zero;
		}

		internal Vector3 Scale()
		{
			Vector3 s = transform.lossyScale;
			return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
		}

		internal static float Largest(Vector3 v)
		{
			return Math.Max(v.x, Math.Max(v.y, v.z));
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center;
		public Vector3 size = Vector3.one;

		internal override Vector3 LocalCenter() { return center; }

		internal override Vector3 LocalExtents(Vector3 scale)
		{
			return Vector3.Scale(size, scale) * 0.5f;
		}
	}

	public class SphereCollider : Collider
	{
		public Vector3 center;
		public float radius = 0.5f;

		internal override Vector3 LocalCenter() { return center; }

		internal override Vector3 LocalExtents(Vector3 scale)
		{
			return Vector3.one * (radius * Largest(scale));
		}
	}

	/// <summary>Upright along y.</summary>
	public class CapsuleCollider : Collider
	{
		public Vector3 center;
		public float radius = 0.5f;
		public float height = 2;

		internal override Vector3 LocalCenter() { return center; }

		internal override Vector3 LocalExtents(Vector3 scale)
		{
			float r = radius * Math.Max(scale.x, scale.z);
			return new Vector3(r, Math.Max(height * 0.5f * scale.y, r), r);
		}
	}

	public class Rigidbody : Component
	{
		public bool isKinematic;
	}

	public struct RaycastHit
	{
		public Vector3 point;
		public float distance;
		public Collider collider;
	}

	public static class Physics
	{
		/// <summary>
		/// The nearest enabled collider on an active object of a layer in the mask whose bounds
		/// the ray enters within maxDistance.
		/// </summary>
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
		{
			hitInfo = new RaycastHit();
			bool found = false;
			foreach (Collider collider in Engine.LiveColliders())
			{
				if ((layerMask & (1 << collider.gameObject.layer)) == 0)
					continue;
				float distance;
				// Unity hits the collider's own shape, but this stub hits only its axis-aligned
				// box, so a ray past the corner of a sphere's box still counts as a hit.
				if (collider.bounds.RayEnters(origin, direction, out distance) && distance <= maxDistance &&
					(!found || distance < hitInfo.distance))
				{
					found = true;
					hitInfo.distance = distance;
					hitInfo.point = origin + direction * distance;
					hitInfo.collider = collider;
				}
			}
			return found;
		}
	}
}
