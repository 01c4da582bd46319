// Stand-in for the console / store SDK layer: no such platform on these machines.
public static class Platform
{
	public static bool IsInitialized()
	{
		return false;
	}

	public static int GetActiveControllerIndex()
	{
		return 1;
	}
}
