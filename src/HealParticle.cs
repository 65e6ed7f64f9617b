using Godot;

/// <summary>
/// The burst over a member's HUD when they are healed in battle. It plays once and frees itself.
/// </summary>
public partial class HealParticle : CpuParticles2D
{
	[Export] public Sprite2D sprite;

	public override void _Ready()
	{
		OneShot = true;
		Emitting = true;
		Finished += QueueFree;
	}
}
