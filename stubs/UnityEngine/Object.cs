// Stand-in for the game engine (not the engine itself): its object model. Objects that compare
// equal to null once destroyed, GameObjects with components, Instantiate that copies serialized
// fields, and behaviours with messages and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>Marks a non-public field that Instantiate copies.</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute
	{
	}

	public class Object
	{
		static int sNextID;
		int mID = ++sNextID;
		string mName;
		internal bool mDestroyed;

		public virtual string name
		{
			get { return mName; }
			set { mName = value; }
		}

		public int GetInstanceID()
		{
			return mID;
		}

		/// <summary>
		/// Gives the bare name, while Unity adds the type in parentheses after it.
		/// </summary>
		public override string ToString()
		{
			return name;
		}

		public override bool Equals(object other)
		{
			return ReferenceEquals(this, other);
		}

		public override int GetHashCode()
		{
			return mID;
		}

		static bool IsNull(Object o)
		{
			return ReferenceEquals(o, null) || o.mDestroyed;
		}

		// A destroyed object compares equal to null and is false as a bool.
		public static bool operator ==(Object a, Object b)
		{
			if (IsNull(a) || IsNull(b))
				return IsNull(a) && IsNull(b);
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public static implicit operator bool(Object o)
		{
			return !IsNull(o);
		}

		public static Object Instantiate(Object original)
		{
			GameObject source = SourceObject(original);
			if (ReferenceEquals(source, null))
			{
				// Assets such as materials are copied field for field.
				Object copy = (Object)original.MemberwiseClone();
				copy.mID = ++sNextID;
				return copy;
			}
			return Clone(source, original as Component, source.transform.position, source.transform.rotation);
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			return Clone(SourceObject(original), original as Component, position, rotation);
		}

		public static void Destroy(Object obj)
		{
			if (IsNull(obj))
				return;
			// Destruction takes effect at once here, so the object equals null straight after the
			// call; Unity's Destroy waits until after the current Update loop.
			GameObject go = obj as GameObject;
			Component component = obj as Component;
			if (!ReferenceEquals(go, null))
				go.DestroyHierarchy();
			else if (!ReferenceEquals(component, null))
				component.gameObject.Detach(component);
			else
				obj.mDestroyed = true;
			Engine.StopDeadCoroutines();
		}

		public static void DestroyImmediate(Object obj)
		{
			Destroy(obj);
		}

		static GameObject SourceObject(Object original)
		{
			Component component = original as Component;
			return ReferenceEquals(component, null) ? original as GameObject : component.gameObject;
		}

		/// <summary>
		/// Copies the hierarchy, then every serialized field of its components, pointing references
		/// inside the hierarchy at their copies, then runs Awake where the copy is active.
		/// </summary>
		static Object Clone(GameObject source, Component component, Vector3 position, Quaternion rotation)
		{
			Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
			GameObject root = CopyHierarchy(source, null, position - source.transform.position, copies);
			root.name = source.name + "(Clone)";
			root.transform.rotation = rotation;
			foreach (KeyValuePair<Object, Object> pair in copies)
			{
				if (pair.Key is Component && !(pair.Key is Transform))
					CopyFields(pair.Key, pair.Value, copies);
			}
			// Only Awake is sent here: unlike Unity, no OnEnable or OnDisable is ever called by
			// this stub, not on cloning, SetActive or a change of enabled.
			root.AwakeAll();
			return ReferenceEquals(component, null) ? root : copies[component];
		}

		static GameObject CopyHierarchy(GameObject source, Transform parent, Vector3 shift, Dictionary<Object, Object> copies)
		{
			GameObject copy = new GameObject(source.name);
			copy.tag = source.tag;
			copy.layer = source.layer;
			copy.mActiveSelf = source.activeSelf;
			Transform from = source.transform;
			Transform to = copy.transform;
			to.mPosition = from.position + shift;
			to.rotation = from.rotation;
			to.localScale = from.localScale;
			to.parent = parent;
			copies[source] = copy;
			copies[from] = to;
			foreach (Component c in source.mComponents)
			{
				if (c is Transform)
					continue;
				Component added = (Component)Activator.CreateInstance(c.GetType());
				copy.Attach(added);
				copies[c] = added;
			}
			for (int i = 0; i < from.childCount; ++i)
				CopyHierarchy(from.GetChild(i).gameObject, to, shift, copies);
			return copy;
		}

		static void CopyFields(Object from, Object to, Dictionary<Object, Object> copies)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (Type type = from.GetType(); type != typeof(Component); type = type.BaseType)
			{
				foreach (FieldInfo field in type.GetFields(flags))
				{
					bool serialized = field.IsPublic || field.IsDefined(typeof(SerializeField), false);
					if (serialized && !field.IsDefined(typeof(NonSerializedAttribute), false) && !field.IsInitOnly)
						field.SetValue(to, CopyValue(field.GetValue(from), copies));
				}
			}
		}

		static object CopyValue(object value, Dictionary<Object, Object> copies)
		{
			Object reference = value as Object;
			Object copy;
			if (!ReferenceEquals(reference, null))
				return copies.TryGetValue(reference, out copy) ? copy : reference;
			Array array = value as Array;
			if (array != null)
			{
				Array copiedArray = (Array)array.Clone();
				for (int i = 0; i < copiedArray.Length; ++i)
					copiedArray.SetValue(CopyValue(copiedArray.GetValue(i), copies), i);
				return copiedArray;
			}
			IList list = value as IList;
			if (list != null && value.GetType().IsGenericType)
			{
				IList copiedList = (IList)Activator.CreateInstance(value.GetType());
				foreach (object item in list)
					copiedList.Add(CopyValue(item, copies));
				return copiedList;
			}
			// Any other value, such as a plain serializable class or a dictionary, is shared by
			// reference with the original; Unity gives the clone its own copy of a serializable
			// class and leaves unserialized types at the clone's initial value.
			return value;
		}
	}

	public sealed class GameObject : Object
	{
		internal List<Component> mComponents = new List<Component>();
		internal bool mActiveSelf = true;
		readonly Transform mTransform;
		public string tag = "Untagged";
		public int layer;

		public GameObject() : this("New Game Object")
		{
		}

		/// <summary>Every GameObject made is in the scene until destroyed.</summary>
		public GameObject(string name)
		{
			this.name = name;
			mTransform = new Transform();
			Attach(mTransform);
			Engine.sObjects.Add(this);
		}

		public Transform transform
		{
			get { return mTransform; }
		}

		public bool activeSelf
		{
			get { return mActiveSelf; }
		}

		public bool activeInHierarchy
		{
			get { return mActiveSelf && (ReferenceEquals(mTransform.parent, null) || mTransform.parent.gameObject.activeInHierarchy); }
		}

		public void SetActive(bool value)
		{
			if (mActiveSelf == value)
				return;
			mActiveSelf = value;
			if (value)
				AwakeAll();
			else
				Engine.StopDeadCoroutines();
		}

		public T GetComponent<T>() where T : Component
		{
			foreach (Component c in mComponents)
			{
				T found = c as T;
				if (!ReferenceEquals(found, null))
					return found;
			}
			return null;
		}

		public T AddComponent<T>() where T : Component, new()
		{
			T added = new T();
			Attach(added);
			AwakeAll();
			return added;
		}

		public T[] GetComponentsInChildren<T>() where T : Component
		{
			List<T> found = new List<T>();
			CollectComponents(found);
			return found.ToArray();
		}

		/// <summary>
		/// Inactive objects and their components are collected too, unlike Unity's
		/// GetComponentsInChildren without includeInactive, which skips inactive objects.
		/// </summary>
		void CollectComponents<T>(List<T> found) where T : Component
		{
			foreach (Component c in mComponents)
			{
				if (c is T)
					found.Add((T)c);
			}
			for (int i = 0; i < mTransform.childCount; ++i)
				mTransform.GetChild(i).gameObject.CollectComponents(found);
		}

		internal void Attach(Component component)
		{
			component.mGameObject = this;
			mComponents.Add(component);
			Engine.sComponents.Add(component);
		}

		internal void Detach(Component component)
		{
			mComponents.Remove(component);
			component.mDestroyed = true;
		}

		/// <summary>Runs Awake on each behaviour not yet awake, where the hierarchy is active.</summary>
		internal void AwakeAll()
		{
			if (!activeInHierarchy)
				return;
			foreach (Component c in mComponents.ToArray())
			{
				MonoBehaviour behaviour = c as MonoBehaviour;
				if (!ReferenceEquals(behaviour, null) && !behaviour.mAwoken && !behaviour.mDestroyed)
				{
					behaviour.mAwoken = true;
					Engine.Send(behaviour, "Awake");
				}
			}
			for (int i = 0; i < mTransform.childCount; ++i)
				mTransform.GetChild(i).gameObject.AwakeAll();
		}

		internal void DestroyHierarchy()
		{
			mTransform.parent = null;
			MarkDestroyed();
		}

		void MarkDestroyed()
		{
			mDestroyed = true;
			foreach (Component c in mComponents)
				c.mDestroyed = true;
			foreach (Transform child in mTransform.mChildren)
				child.gameObject.MarkDestroyed();
		}
	}

	public class Component : Object
	{
		internal GameObject mGameObject;

		public GameObject gameObject
		{
			get { return mGameObject; }
		}

		public Transform transform
		{
			get { return mGameObject.transform; }
		}

		public override string name
		{
			get { return mGameObject.name; }
			set { mGameObject.name = value; }
		}

		public T GetComponent<T>() where T : Component
		{
			return mGameObject.GetComponent<T>();
		}

		public T[] GetComponentsInChildren<T>() where T : Component
		{
			return mGameObject.GetComponentsInChildren<T>();
		}
	}

	public class Behaviour : Component
	{
		[SerializeField]
		bool mEnabled = true;

		public bool enabled
		{
			get { return mEnabled; }
			set { mEnabled = value; }
		}
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool mAwoken;
		internal bool mStarted;

		/// <summary>Runs the routine at once up to its first yield.</summary>
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			return Engine.StartCoroutine(this, routine);
		}

		public void StopAllCoroutines()
		{
			Engine.StopCoroutines(this);
		}
	}

	public sealed class Coroutine
	{
		internal MonoBehaviour mOwner;
		internal IEnumerator mRoutine;
		internal float mResumeAt;
		internal int mYieldFrame;
		internal bool mStopped;
	}

	public sealed class WaitForSeconds
	{
		internal readonly float mSeconds;

		public WaitForSeconds(float seconds)
		{
			mSeconds = seconds;
		}
	}
}
