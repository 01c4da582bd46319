// Stand-in for the game engine's rendering, sound and effect components: they keep their state,
// nothing is drawn or heard.
namespace UnityEngine
{
	public class Renderer : Component
	{
		public bool enabled = true;
		public Material material;
	}

	public class Material : Object
	{
		public Color color = Color.white;
	}

	public class ParticleSystem : Component
	{
		public float time;

		public bool isPlaying { get; private set; }

		public void Play()
		{
			isPlaying = true;
		}
	}

	public class AudioClip : Object
	{
	}

	public class AudioSource : Behaviour
	{
		public bool isPlaying { get; private set; }

		public void Play()
		{
			isPlaying = true;
		}

		public void PlayOneShot(AudioClip oneShot)
		{
			isPlaying = true;
		}

		public void Stop()
		{
			isPlaying = false;
		}
	}

	public class Camera : Behaviour
	{
		/// <summary>The first enabled camera on an active object.</summary>
		public static Camera main
		{
			get
			{
				foreach (Component c in Engine.sComponents)
				{
					Camera camera = c as Camera;
					if (!ReferenceEquals(camera, null) && Engine.Runs(camera))
						return camera;
				}
				return null;
			}
		}
	}

	public class Light : Behaviour
	{
	}

	public class TextMesh : Component
	{
		public string text;
	}
}
