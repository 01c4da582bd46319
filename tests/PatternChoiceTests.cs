/*
 * These tests cover WorldSpawnManager.ChooseSpawnPatterns, which gets a stage, the pattern list
 * and the previous selections and gives back chosen pattern indices with weights. Each test builds
 * its patterns from (minStage, frequency, nextPatternIdx) tuples. The constructor resets the
 * engine, adds a GameState, whose overrideParms one test sets, and initialises GameRandom with 7.
 * Dispose resets the engine again.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class PatternChoiceTests : System.IDisposable
{
	readonly GameState game;

	public PatternChoiceTests()
	{
		Engine.Reset();
		game = new GameObject("GameState").AddComponent<GameState>();
		GameRandom.Init(7);
	}

	public void Dispose()
	{
		Engine.Reset();
	}

	static List<ChunkSpawnPattern> Patterns(params (int minStage, float frequency, int next)[] specs)
	{
		return specs.Select(s => new ChunkSpawnPattern { mMinStage = s.minStage, mStageFrequency = s.frequency, nextPatternIdx = s.next }).ToList();
	}

	static List<PatternSelection> Choose(List<ChunkSpawnPattern> patterns, List<PatternSelection> previous = null, int stage = 0)
	{
		List<PatternSelection> chosen;
		// previous may be null, meaning no earlier selection.
		WorldSpawnManager.ChooseSpawnPatterns(stage, patterns, previous, out chosen);
		return chosen;
	}

	static Dictionary<int, float> Weights(List<PatternSelection> chosen)
	{
		return chosen.ToDictionary(s => s.patternIdx, s => s.patternWeight);
	}

	[Fact]
	public void WeightsAreEachChosenPatternsShareOfTheFrequencies()
	{
		Dictionary<int, float> weights = Weights(Choose(Patterns((0, 2, -1), (0, 1, -1), (0, 1, -1))));
		// Frequencies 2, 1 and 1 sum to 4, giving weights of 2/4, 1/4 and 1/4.
		Assert.Equal(new Dictionary<int, float> { { 0, 0.5f }, { 1, 0.25f }, { 2, 0.25f } }, weights);

		weights = Weights(Choose(Patterns((0, 0, -1), (0, 0, -1), (0, 0, -1))));
		// With every frequency 0, the weight is split evenly at 1/3 each.
		Assert.All(weights.Values, w => Assert.Equal(1.0f / 3, w, 5));
	}

	[Fact]
	public void SequenceFollowersAreAddedWithWeightZeroAndNeverChosenAlone()
	{
		// The sequence 2, 3 loops back to 2: the walk stops at the repeat.
		List<ChunkSpawnPattern> patterns = Patterns((0, 1, 2), (0, 1, -1), (-1, 1, 3), (-1, 1, 2));
		List<PatternSelection> chosen = Choose(patterns);

		Assert.Equal(new[] { 0, 1 }, chosen.Where(s => s.patternWeight > 0).Select(s => s.patternIdx).OrderBy(i => i));
		// 2 and 3 enter only through pattern 0's link, with weight 0, in the order of the walk.
		Assert.Equal(new[] { 2, 3 }, chosen.Where(s => s.patternWeight == 0).Select(s => s.patternIdx));
	}

	[Fact]
	public void OnlyPatternsMadeForTheStageAreChosen()
	{
		List<ChunkSpawnPattern> patterns = Patterns((0, 1, -1), (1, 1, -1), (0, 1, -1), (2, 1, -1));
		patterns[0].mMaxStage = 0;
		patterns[2].mMaxStage = 1;

		// At stage 1, pattern 0 has ended at stage 0 and pattern 3 starts only at 2, which leaves
		// 1 and 2.
		Assert.Equal(new[] { 1, 2 }, Choose(patterns, null, 1).Select(s => s.patternIdx).OrderBy(i => i));
		// Pattern 1 alone, at stage 0, gives an empty choice.
		Assert.Empty(Choose(patterns.Skip(1).Take(1).ToList()));
	}

	[Fact]
	public void PreviousStagePatternsAreLeftOutOnlyWhileMoreThanAStagesWorthRemain()
	{
		List<ChunkSpawnPattern> patterns = Patterns((0, 1, -1), (0, 1, -1), (0, 1, -1), (0, 1, -1), (0, 1, -1));
		List<PatternSelection> previous = new List<PatternSelection> { new PatternSelection(0, 1), new PatternSelection(1, 1), new PatternSelection(2, 1) };

		List<PatternSelection> chosen = Choose(patterns, previous);

		// Of the previous 0, 1 and 2, only 0 and 1 are left out, so three of the five are chosen.
		Assert.Equal(new[] { 2, 3, 4 }, chosen.Select(s => s.patternIdx).OrderBy(i => i));
	}

	[Fact]
	public void AnOverridePatternIndexIsTheOnlyChoice()
	{
		game.overrideParms = new GameEnvironmentOverride { patternIndex = 1 };

		List<PatternSelection> chosen = Choose(Patterns((0, 1, -1), (0, 1, -1), (0, 1, -1)));

		Assert.Equal(1, Assert.Single(chosen).patternIdx);
		// The override index is chosen with the whole weight.
		Assert.Equal(1.0f, chosen[0].patternWeight);
	}
}
