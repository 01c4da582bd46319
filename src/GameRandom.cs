/// <summary>One seeded generator, so the world's choices repeat for the same seed.</summary>
public static class GameRandom
{
	private static System.Random mRandom = new System.Random(0);

	public static void Init(int seed)
	{
		mRandom = new System.Random(seed);
	}

	public static float Range(float min, float max)
	{
		return min + (float)mRandom.NextDouble() * (max - min);
	}

	/// <summary>max is excluded.</summary>
	public static int Range(int min, int max)
	{
		return max > min ? mRandom.Next(min, max) : min;
	}
}

public static class GameUtilities
{
	/// <summary>Wraps value into [min, max), e.g. 25 into [0, 20) gives 5 and -1 gives 19.</summary>
	public static int Wrap(int value, int min, int max)
	{
		int range = max - min;
		return ((value - min) % range + range) % range + min;
	}
}
