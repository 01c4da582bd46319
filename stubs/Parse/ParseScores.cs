// Stand-in for the game's online score back-end: keeps the scores posted to it per world, in
// memory. Only the host (the example, a test) posts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Parse
{
	public class ParseScore
	{
		public string playerName;
		public int score;
		public double distance;
	}

	public static class ParseScores
	{
		static Dictionary<string, List<ParseScore>> sScores = new Dictionary<string, List<ParseScore>>();

		public static void Post(string worldID, ParseScore score)
		{
			List<ParseScore> scores;
			if (!sScores.TryGetValue(worldID, out scores))
				sScores[worldID] = scores = new List<ParseScore>();
			scores.Add(score);
		}

		/// <summary>A coroutine: waits one frame, as a network call would, then hands on the world's best scores, best first.</summary>
		public static IEnumerator Fetch(string worldID, int count, Action<List<ParseScore>> onScores)
		{
			yield return null;
			List<ParseScore> scores;
			sScores.TryGetValue(worldID, out scores);
			onScores((scores ?? new List<ParseScore>()).OrderByDescending(s => s.score).Take(count).ToList());
		}
	}
}
