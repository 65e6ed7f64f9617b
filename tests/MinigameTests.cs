using Xunit;

public class MinigameTests
{
	[Fact]
	public void CaughtFishSizeFollowsItsSpecies()
	{
		// The size factor runs 0.5..1.3 over the species' {min, max}; above 1 it passes max.
		var fish = new Fish.FishEntity { type = Fish.FishTypes.Gar, size = 1.3f };
		Assert.Equal(17.1f, fish.GetSize(), 3);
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
