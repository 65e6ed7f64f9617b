/*
 * Runs a three-round dash attack. The entity sweeps left along a straight, accelerating path and
 * spawns aimed bullets while it is near this node's X. Past the left edge it snaps to the soul's
 * height and shows three warnings. Once the central warning is freed, it dashes right at a fixed
 * speed. After the third return the board timer is zeroed and processing stops; _ExitTree restores
 * the entity's sprite flip, z-index and trail.
 */
using Godot;
using System.Collections;

public partial class PinstripeDash : Node2D
{
	[Export] private PackedScene bulletPrefab, warnPrefab;
	[Export] private AudioStream dashSound, bulletSound, bulletAppear;
	[Export] private IBullet hitbox;

	private Entity entity;
	/// <summary>
	/// Countdown before a bullet may spawn, in Main.deltaTime units; it is reset to 30 at the start
	/// of each left pass.
	/// </summary>
	private float cd = 30;
	private bool hard, returning, fast;
	private Vector2 passStart, target;
	private Control warning;
	private float accel;
	private readonly Vector2 point = new Vector2(230, -50);
	private int zindex;
	private int passes;

	public override void _EnterTree()
	{
		entity = BattleDR.current.activeBoard.caller.entity;
		// Hard mode starts at half battle progress, giving shorter bullet cooldowns and possible
		// orange arrows.
		hard = entity.battleData.GetProgress() >= 0.5f;
		entity.GlobalPosition = new Vector2(entity.GlobalPosition.X, GlobalPosition.Y + point.Y);
		entity.anim.Play("Dash");
		entity.doTrail = true;
		entity.Modulate = Main.colorWhite;
		passStart = entity.GlobalPosition;
		zindex = entity.ZIndex;
		entity.ZIndex = 4096;
		target = new Vector2(-point.X, point.Y);

		// The timer stays infinite until the third return pass sets it to zero.
		BattleDR.current.activeBoard.timer = float.PositiveInfinity;
	}
	
	public override void _Process(double delta)
	{
		// The first pass ramps up from 0 and later passes from 1. Growth stops once accel reaches
		// 5, which it may overshoot by one step.
		if (accel < 5)
			accel += Main.deltaTime * 0.1f;
		if (!returning)
		{
			if (cd > 0)
				cd -= Main.deltaTime;
			else 
			{
				// Bullets only spawn while the entity is within 120 units horizontally of this
				// node.
				if (Mathf.Abs(entity.GlobalPosition.X - GlobalPosition.X) < 120)
				{
					cd = GD.RandRange(15, 25);
					// The normal cooldown is 15–25. In hard mode 5–7 is subtracted, so the
					// shortest is 15 − 7 = 8.
					if (hard) cd -= GD.RandRange(5, 7);

					var bullet = (MoveAhead)BattleDR.NewBullet(bulletPrefab, entity.GlobalPosition);
					bullet.Modulate = Main.colorClear;
					Audio.PlaySound(bulletAppear);
					Coroutine.Start(BulletBehavior(bullet), this);
				}
			}
			// Direction is taken from passStart rather than the current position, so the
			// path stays a straight line while speed builds up.
			entity.GlobalPosition += passStart.DirectionTo(GlobalPosition + target) * accel;
			// The left edge is 230 left of this node. The entity snaps to that edge at 8 below the
			// soul.
			if (entity.GlobalPosition.X < GlobalPosition.X - point.X)
			{
				entity.GlobalPosition = new Vector2(GlobalPosition.X - point.X, ((Node2D)BattleDR.current.soul).GlobalPosition.Y + 8);
				passStart = entity.GlobalPosition;
				target = new Vector2(GlobalPosition.X + point.X, passStart.Y);
				entity.FlipSprite(true);
				hitbox.grazed = false;
				returning = true;
				AddChild(warning = warnPrefab.Instantiate<Control>());
				warning.GlobalPosition = ((Node2D)BattleDR.current.soul).GlobalPosition;
				Control warn = warning.GetChild<Control>(0);
				warn.Size /= 2;
				warn.Position = -warn.Size / 2;
				// Only the central warning's exit plays the dash sound.
				warn.TreeExited += DashSound;
				for (int i = 0; i < 2; i++)
				{
					warning.AddChild(warn = warnPrefab.Instantiate<Control>());
					warn.Position += (i == 0 ? Vector2.Left : Vector2.Right) * 20;
					// The side copies are offset 20 each way and have their second child's
					// processing disabled.
					warn.GetChild(1).ProcessMode = ProcessModeEnum.Disabled;
					warn = warn.GetChild<Control>(0);
					warn.Size /= 2;
					warn.Position = -warn.Size / 2;
				}
			}
		}
		else
		{
			// The return dash waits until the central warning is freed.
			if (IsInstanceValid(warning))
				return;
			// The return speed is 10 per frame, not scaled by deltaTime.
			entity.GlobalPosition += Vector2.Right * 10;
			if (entity.GlobalPosition.X > GlobalPosition.X + point.X)
			{
				passes++;
				if (passes >= 3)
				{
					BattleDR.current.activeBoard.timer = 0;
					ProcessMode = ProcessModeEnum.Disabled;
					return;
				}
				returning = false;
				accel = 1;
				entity.FlipSprite(false);
				entity.GlobalPosition = GlobalPosition + new Vector2(point.X, point.Y);
				passStart = entity.GlobalPosition;
				hitbox.grazed = false;
				cd = 30;
				target = new Vector2(-point.X, point.Y);
			}
		}
		hitbox.GlobalPosition = entity.GlobalPosition;
	}

	private void DashSound() => Audio.PlaySound(dashSound);

	private IEnumerator BulletBehavior(MoveAhead bullet)
	{
		var start = bullet.GlobalPosition;
		var end = start + Vector2.Up * 20;
		var leftArrow = hard && GD.RandRange(0, 1) == 0;
		if (leftArrow)
			bullet.type = IBullet.Type.Orange;

		var elapsed = 0f;
		var duration = 30f;
		// The loop runs one unit past the duration so that progress clamps to exactly 1 on the
		// last frame.
		while (elapsed <= duration + 1)
		{
			var progress = Mathf.Min(1, elapsed / duration);
			bullet.GlobalPosition = start.Lerp(end, progress);
			bullet.Modulate = Main.colorClear.Lerp(leftArrow ? Main.colorOrange : Main.colorWhite, progress);
			bullet.GlobalRotationDegrees = Mathf.Lerp(360, 90, progress);
			yield return null;
			elapsed += Main.deltaTime;
		}

		// The variables are reused, with duration as the counter and elapsed as the limit, giving
		// 30 units of tracking.
		duration = 0;
		elapsed = 30;
		while (duration <= elapsed)
		{
			bullet.LookAt(((Node2D)BattleDR.current.soul).GlobalPosition);
			yield return null;
			duration += Main.deltaTime;
		}
		bullet.AddChild(new TrailLite { target = bullet.GetChild<Sprite2D>(0) });
		Audio.PlaySound(bulletSound);
		bullet.speed = bullet.GlobalPosition.DirectionTo(((Node2D)BattleDR.current.soul).GlobalPosition) * 3.75f;
		// Orange arrows launch at 7.5 instead of 3.75.
		if (leftArrow)
			bullet.speed *= 2;
	}

	public override void _ExitTree()
	{
		entity.FlipSprite(false);
		entity.ZIndex = zindex;
		entity.doTrail = false;
	}
}
