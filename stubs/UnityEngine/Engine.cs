// Stand-in for the game engine's frame loop and services, and the host's side of it: `Engine`
// (a stand-in-only class) runs frames, feeds the devices and resets the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class Engine
	{
		internal static List<GameObject> sObjects = new List<GameObject>();
		internal static List<Component> sComponents = new List<Component>();
		static List<Coroutine> sCoroutines = new List<Coroutine>();
		static HashSet<long> sOverlaps = new HashSet<long>();
		static Dictionary<Type, Dictionary<string, MethodInfo>> sMessages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

		/// <summary>
		/// One frame: time, then Start and Update on every running behaviour, then coroutines,
		/// then trigger enters.
		/// </summary>
		public static void Step(float deltaTime)
		{
			Time.deltaTime = deltaTime * Time.timeScale;
			Time.time += Time.deltaTime;
			Time.frameCount++;
			sObjects.RemoveAll(o => o.mDestroyed);
			sComponents.RemoveAll(c => c.mDestroyed);

			MonoBehaviour[] behaviours = sComponents.OfType<MonoBehaviour>().ToArray();
			foreach (MonoBehaviour b in behaviours)
			{
				if (Runs(b) && !b.mStarted)
				{
					b.mStarted = true;
					Send(b, "Start");
				}
			}
			foreach (MonoBehaviour b in behaviours)
			{
				if (Runs(b))
					Send(b, "Update");
			}

			foreach (Coroutine c in sCoroutines.ToArray())
			{
				if (!c.mStopped && c.mYieldFrame < Time.frameCount && Time.time >= c.mResumeAt)
					Advance(c);
			}

			RunTriggers();
		}

		/// <summary>Destroys the whole scene and resets time (frameCount keeps counting), input and PlayerPrefs.</summary>
		public static void Reset()
		{
			foreach (GameObject go in sObjects.ToArray())
				Object.Destroy(go);
			sObjects.Clear();
			sComponents.Clear();
			sCoroutines.Clear();
			sOverlaps.Clear();
			Time.time = 0;
			Time.deltaTime = 0;
			Time.timeScale = 1;
			Input.sKeys.Clear();
			Input.sAxes.Clear();
			Input.sJoysticks = new string[0];
			PlayerPrefs.sValues.Clear();
			Random.Reset();
		}

		public static void SetKey(KeyCode key, bool held)
		{
			if (held)
				Input.sKeys.Add(key);
			else
				Input.sKeys.Remove(key);
		}

		public static void SetAxis(string axisName, float value)
		{
			Input.sAxes[axisName] = value;
		}

		public static void SetJoysticks(params string[] names)
		{
			Input.sJoysticks = names;
		}

		/// <summary>Enabled, not destroyed, on an active object.</summary>
		internal static bool Runs(Behaviour b)
		{
			return !b.mDestroyed && b.enabled && b.gameObject.activeInHierarchy;
		}

		/// <summary>Calls a message method found by name on the type or its bases, the most derived one.</summary>
		internal static void Send(MonoBehaviour b, string message, params object[] args)
		{
			Type type = b.GetType();
			Dictionary<string, MethodInfo> methods;
			if (!sMessages.TryGetValue(type, out methods))
				sMessages[type] = methods = new Dictionary<string, MethodInfo>();
			MethodInfo method;
			if (!methods.TryGetValue(message, out method))
			{
				const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
				for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
					method = t.GetMethods(flags).FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
				methods[message] = method;
			}
			if (method != null)
				method.Invoke(b, BindingFlags.DoNotWrapExceptions, null, args, null);
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			Coroutine c = new Coroutine();
			c.mOwner = owner;
			c.mRoutine = routine;
			sCoroutines.Add(c);
			Advance(c);
			return c;
		}

		/// <summary>Runs a coroutine to its next yield: null waits a frame, WaitForSeconds its time.</summary>
		static void Advance(Coroutine c)
		{
			if (!c.mRoutine.MoveNext())
			{
				c.mStopped = true;
				sCoroutines.Remove(c);
				return;
			}
			WaitForSeconds wait = c.mRoutine.Current as WaitForSeconds;
			c.mResumeAt = Time.time + (wait != null ? wait.mSeconds : 0);
			c.mYieldFrame = Time.frameCount;
		}

		internal static void StopCoroutines(MonoBehaviour owner)
		{
			StopWhere(c => c.mOwner == (object)owner);
		}

		/// <summary>Coroutines stop when their object is destroyed or deactivated.</summary>
		internal static void StopDeadCoroutines()
		{
			StopWhere(c => c.mOwner.mDestroyed || !c.mOwner.gameObject.activeInHierarchy);
		}

		static void StopWhere(Predicate<Coroutine> match)
		{
			foreach (Coroutine c in sCoroutines)
			{
				if (match(c))
					c.mStopped = true;
			}
			sCoroutines.RemoveAll(c => c.mStopped);
		}

		/// <summary>
		/// Each enabled trigger on an active object against every other enabled collider on another
		/// active object: bounds that overlap now and did not at the last Step send OnTriggerEnter
		/// to both objects.
		/// </summary>
		static void RunTriggers()
		{
			List<Collider> colliders = LiveColliders().ToList();
			List<Bounds> bounds = colliders.Select(c => c.bounds).ToList();

			HashSet<long> overlaps = new HashSet<long>();
			List<Collider[]> enters = new List<Collider[]>();
			for (int i = 0; i < colliders.Count; ++i)
			{
				if (!colliders[i].isTrigger)
					continue;
				for (int j = 0; j < colliders.Count; ++j)
				{
					if (colliders[j].gameObject == colliders[i].gameObject || (colliders[j].isTrigger && j < i) || !bounds[i].Intersects(bounds[j]))
						continue;
					int a = colliders[i].GetInstanceID(), b = colliders[j].GetInstanceID();
					long key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
					overlaps.Add(key);
					if (!sOverlaps.Contains(key))
						enters.Add(new Collider[] { colliders[i], colliders[j] });
				}
			}
			sOverlaps = overlaps;

			foreach (Collider[] pair in enters)
			{
				SendTrigger(pair[0], pair[1]);
				SendTrigger(pair[1], pair[0]);
			}
		}

		/// <summary>Enabled colliders on active objects: what triggers and ray casts see.</summary>
		internal static IEnumerable<Collider> LiveColliders()
		{
			return sComponents.OfType<Collider>().Where(c => !c.mDestroyed && c.enabled && c.gameObject.activeInHierarchy);
		}

		static void SendTrigger(Collider to, Collider other)
		{
			if (to.mDestroyed || !to.gameObject.activeInHierarchy)
				return;
			foreach (Component c in to.gameObject.mComponents.ToArray())
			{
				MonoBehaviour b = c as MonoBehaviour;
				if (!ReferenceEquals(b, null) && Runs(b))
					Send(b, "OnTriggerEnter", other);
			}
		}
	}

	public static class Time
	{
		public static float deltaTime { get; internal set; }
		public static float time { get; internal set; }
		public static int frameCount { get; internal set; }
		public static float timeScale = 1;
	}

	public enum KeyCode
	{
		None,
		Space,
		Return,
		Escape,
		Slash,
		LeftBracket,
		RightBracket,
		C,
		R,
		UpArrow,
		DownArrow,
		RightArrow,
		LeftArrow,
		JoystickButton0, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
		JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
		JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14,
		JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19
	}

	/// <summary>What the host's devices (Engine.SetKey, SetAxis, SetJoysticks) set.</summary>
	public static class Input
	{
		internal static HashSet<KeyCode> sKeys = new HashSet<KeyCode>();
		internal static Dictionary<string, float> sAxes = new Dictionary<string, float>();
		internal static string[] sJoysticks = new string[0];

		public static bool GetKey(KeyCode key)
		{
			return sKeys.Contains(key);
		}

		public static float GetAxisRaw(string axisName)
		{
			float value;
			return sAxes.TryGetValue(axisName, out value) ? value : 0;
		}

		public static string[] GetJoystickNames()
		{
			return (string[])sJoysticks.Clone();
		}
	}

	/// <summary>Kept in memory for the process.</summary>
	public static class PlayerPrefs
	{
		internal static Dictionary<string, string> sValues = new Dictionary<string, string>();

		public static string GetString(string key, string defaultValue)
		{
			string value;
			return sValues.TryGetValue(key, out value) ? value : defaultValue;
		}

		public static void SetString(string key, string value)
		{
			sValues[key] = value;
		}
	}

	/// <summary>Writes to the console with the level in front.</summary>
	public static class Debug
	{
		public static bool isDebugBuild { get { return true; } }

		public static void Log(object message, Object context = null)
		{
			Console.WriteLine("[Log] " + message);
		}

		public static void LogWarning(object message, Object context = null)
		{
			Console.WriteLine("[Warning] " + message);
		}

		public static void LogError(object message, Object context = null)
		{
			Console.WriteLine("[Error] " + message);
		}
	}

	public static class Application
	{
		public static bool isPlaying { get { return true; } }
		public static bool isEditor { get { return false; } }
	}

	public static class RenderSettings
	{
		public static Color fogColor = new Color(0.5f, 0.6f, 0.7f);
	}

	public static class SystemInfo
	{
		public static int graphicsShaderLevel { get { return 50; } }
	}

	public static class Resources
	{
		/// <summary>Nothing to unload: assets here are plain objects.</summary>
		public static void UnloadUnusedAssets()
		{
		}
	}
}
