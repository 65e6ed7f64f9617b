using Xunit;

public class MinigameTests
{
	[Theory]
	// The size factor runs 0.5..1.3 over the species' {min, max}; above 1 it passes max.
	[InlineData(Fish.FishTypes.Gar, 1.3f, 17.1f)]
	[InlineData(Fish.FishTypes.Bluegill, 0.5f, 3f)]
	[InlineData(Fish.FishTypes.Koi, 1f, 8f)]
	public void CaughtFishSizeFollowsItsSpecies(Fish.FishTypes type, float factor, float expected)
	{
		var fish = new Fish.FishEntity { type = type, size = factor };
		Assert.Equal(expected, fish.GetSize(), 3);
	}

	[Fact]
	public void FleeingFishRestartsItsTimer()
	{
		// FishLoop removes a fish in state 3 once idle has counted up to 60 again.
		var fish = new Fish.FishEntity { state = 6, idle = 45 };
		fish.Flee();
		Assert.Equal(3, fish.state);
		Assert.Equal(0, fish.idle);
	}
}
