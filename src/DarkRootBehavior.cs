/*
 * Plays the attack animation every frame and, after a random wait of 40–120, fires one bullet from
 * point toward the soul.
 */
using Godot;

[GlobalClass] public partial class DarkRootBehavior : SupportBulletBase
{
	[Export] private PackedScene bullet;
	[Export] private AudioStream sound;
	[Export] private Node2D point;
	private StringName anim = (StringName)"Attack";
	private float cd;

	public override void Start()
	{
		cd = GD.RandRange(40, 120);
	}

	public override void Behavior()
	{
		entity.anim.Play(anim);
		if (cd > 0f)
		{
			cd -= Main.deltaTime;
			return;
		}
		// Calling Start here re-rolls the wait before the shot.
		Start();
		Audio.PlaySound(sound);
		var mv = (MoveAhead)BattleDR.NewBullet(bullet, point.GlobalPosition);
		mv.LookAt(BattleDR.current.soul.GlobalPosition);
		// The unit direction scaled by 1.5 gives a speed of 1.5.
		mv.speed = mv.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition) * 1.5f;
	}
}
