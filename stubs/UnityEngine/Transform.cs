// Stand-in for the game engine's Transform: world positions, with children moved along.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum Space
	{
		World,
		Self
	}

	public class Transform : Component
	{
		internal Vector3 mPosition;
		internal Transform mParent;
		internal List<Transform> mChildren = new List<Transform>();
		public Quaternion rotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		/// <summary>World position; setting it moves the children along.</summary>
		public Vector3 position
		{
			get { return mPosition; }
			set { Move(value - mPosition); }
		}

		/// <summary>Setting the parent keeps the world position.</summary>
		public Transform parent
		{
			get { return mParent; }
			set
			{
				if (!ReferenceEquals(mParent, null))
					mParent.mChildren.Remove(this);
				mParent = value;
				if (!ReferenceEquals(value, null))
					value.mChildren.Add(this);
			}
		}

		public int childCount
		{
			get { return mChildren.Count; }
		}

		internal Vector3 lossyScale
		{
			get { return ReferenceEquals(mParent, null) ? localScale : Vector3.Scale(localScale, mParent.lossyScale); }
		}

		public Transform GetChild(int index)
		{
			return mChildren[index];
		}

		/// <summary>A direct child by name, or null.</summary>
		public Transform FindChild(string childName)
		{
			return mChildren.Find(c => c.name == childName);
		}

		public void Translate(float x, float y, float z, Space relativeTo)
		{
			position += new Vector3(x, y, z);
		}

		void Move(Vector3 delta)
		{
			mPosition += delta;
			foreach (Transform child in mChildren)
				child.Move(delta);
		}
	}
}
