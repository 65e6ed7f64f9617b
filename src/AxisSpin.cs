/*
 * Brings the first enemy forward for a spin attack: it is tinted white, plays its spin animation
 * and gets ZIndex 4000; on exit it returns to idle with its saved ZIndex.
 */
using Godot;

public partial class AxisSpin : Node2D
{
	[Export] private Node2D[] bullet;
	[Export] private AudioStream sound;

	private float cd = 30, current;
	private int originalZ;
	private Entity entity;

	private const float time = 150;

	public override void _EnterTree()
	{
		entity = BattleDR.current.enemies[0].entity;
		entity.Modulate = Main.colorWhite;

		entity.anim.Play("SpinAtk");
		originalZ = entity.ZIndex;
		entity.ZIndex = 4000;
	}

	public override void _ExitTree()
	{
		entity.anim.Play("Idle");
		entity.ZIndex = originalZ;
	}
}
