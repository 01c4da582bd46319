/// <summary>
/// One seeded generator (xorshift), so the world's choices repeat for the same seed; the seed is
/// spread over the state, so neighbouring seeds give unrelated draws.
/// </summary>
public static class GameRandom
{
	private static uint mX, mY, mZ, mW;

	static GameRandom()
	{
		Init(0);
	}

	public static void Init(int seed)
	{
		mX = (uint)seed;
		mY = mX * 1812433253u + 1;
		mZ = mY * 1812433253u + 1;
		mW = mZ * 1812433253u + 1;
	}

	private static uint Next()
	{
		uint t = mX ^ (mX << 11);
		mX = mY;
		mY = mZ;
		mZ = mW;
		mW = mW ^ (mW >> 19) ^ t ^ (t >> 8);
		return mW;
	}

	/// <summary>Between min and max, both included.</summary>
	public static float Range(float min, float max)
	{
		return min + (Next() >> 9) / 8388607.0f * (max - min);
	}

	/// <summary>max is excluded.</summary>
	public static int Range(int min, int max)
	{
		return max > min ? min + (int)(Next() % (uint)(max - min)) : min;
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
