/*
 * Runs a charge-and-fire cycle for a MoveAhead bullet aimed at the soul. State 0 spawns the bullet
 * frozen at zero scale on its first pass, spins and grows it while cd counts down by
 * Main.deltaTime, then launches it and drops the reference. State 1 then waits out a cooldown
 * before the next charge.
 */
using Godot;

public partial class PolygonBehavior : SupportBulletBase
{
	[Export]
	private PackedScene bullet;

	[Export]
	private AudioStream chargeSound;
	[Export]
	private AudioStream shootSound;

	private readonly StringName charge = "ProjCharge";
	private readonly StringName shoot = "ProjShoot";

	private float cd;

	int state;
	MoveAhead bulletObj;

	public override void Start()
	{
		state = 0;
		bulletObj = null;
		// First charge wait is 40 to 100 units.
		cd = GD.RandRange(40, 100);
	}

	public override void Behavior()
	{
		switch (state)
		{
			case 0:
				if (bulletObj == null)
				{
					entity.anim.Play(charge);
					Audio.PlaySound(chargeSound);
					bulletObj = (MoveAhead)BattleDR.NewBullet(bullet, entity.GlobalPosition + new Vector2(10, -20));
					bulletObj.Scale = Vector2.Zero;
					// Disabled so the bullet stays in place while charging.
					bulletObj.ProcessMode = ProcessModeEnum.Disabled;
				}
				if (cd > 0f)
				{
					cd -= Main.deltaTime;
					bulletObj.RotationDegrees += Main.deltaTime * 50;
					// Eases scale toward one; at deltaTime 1, each call closes 5% of the remaining
					// gap.
					bulletObj.Scale = bulletObj.Scale.Lerp(Vector2.One, Main.deltaTime * 0.05f);
				}
				else
				{
					entity.anim.Play(shoot);
					Audio.PlaySound(shootSound);
					state = 1;
					cd = GD.RandRange(50, 90);
					// shoot
					bulletObj.GlobalPosition = entity.GlobalPosition + new Vector2(-40, -20);
					bulletObj.speed = bulletObj.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition).Normalized() * (float)GD.RandRange(1.5, 2);
					bulletObj.LookAt(BattleDR.current.soul.GlobalPosition);
					bulletObj.RotationDegrees += 180;
					bulletObj.lifeTime = 5f * 60f;
					bulletObj.ProcessMode = ProcessModeEnum.Inherit;
					// Clearing the reference makes the next state-0 pass spawn a fresh bullet.
					bulletObj = null;
				}
				break;
			case 1:
				if (cd > 0)
				{
					cd -= Main.deltaTime;
				}
				else
				{
					state = 0;
					// Exactly two enemies caps the wait at 90 instead of 120.
					cd = GD.RandRange(40, BattleDR.current.enemies.Count == 2 ? 90 : 120);
				}
				break;
		}
	}

	public override void End()
	{
		base.End();
		entity.Scale = Vector2.One;
		entity.RotationDegrees = 0;
	}
}
