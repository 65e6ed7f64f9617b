/*
 * Advances each listed AnimationPlayer by a random time within its current animation's length, so
 * the animations start out of step.
 */
using Godot;

public partial class RandomAnimTime : Node
{
	[Export] private AnimationPlayer[] anims;

	public override void _EnterTree()
	{
		CallDeferred(MethodName.SetAnims);
	}

	private void SetAnims()
	{
		for (int i = 0; i < anims.Length; i++)
		{
			anims[i].Advance(GD.RandRange(0.0, anims[i].CurrentAnimationLength));
		}
	}
}
