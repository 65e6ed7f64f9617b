/*
 * An enemy moves along a curve onto the board, then pushes the bullet board sideways and throws
 * spores until its hitbox runs out of HP. _EnterTree strengthens it when weak, reparents it to the
 * bullet board and subscribes Shot. _Process then runs three phases in turn: approach, push and
 * retreat. _ExitTree returns the entity to the battle node.
 */
using Godot;
public partial class BearingPush : Node2D
{
	[Export] private MoveAhead bullet;
	[Export] private Blank hitbox;
	[Export] private AnimationPlayer bite;
	[Export] private float pushSpd = 0.05f, bulletCD = 120;
	private Entity entity;
	bool weak, started, end;
	float cd, pushing, hitcd, sporeCD;
	Vector2 start, mid, targetp;
	readonly Vector2 offset = new(20, -40);
	const float maxX = 120, bulletAngle = 30;
	public override void _EnterTree()
	{
		entity = BattleDR.current.enemies[0].entity;
		entity.Modulate = Main.colorWhite;
		// The enemy counts as weak at half HP or less, or spare 50 or more. It then pushes 10%
		// faster, cuts the bullet cooldown by 25% and gets 15% more hitbox HP.
		weak = entity.battleData.HPPercent() <= 0.5f || entity.battleData.spare >= 50;
		if (weak)
		{
			pushSpd *= 1.1f;
			bulletCD *= 0.75f;
			hitbox.HP = Mathf.RoundToInt(hitbox.HP * 1.15f);
		}
		entity.Reparent(DWMenu.instance.bulletBoard, true);
		// cd first times the approach: 30 ticks.
		cd = bulletAngle;
		hitbox.OnShot += Shot;
		start = entity.Position;
		mid = start + Vector2.Right * 20;
		targetp = new(BattleDR.current.activeBoard.boardSize.X * 1.5f, BattleDR.current.activeBoard.boardSize.Y - 10);
		entity.anim.Play("Walk");
		CallDeferred(MethodName.Reparent, CameraController.instance);
	}
	public override void _Process(double delta)
	{
		if (!Godot.GodotObject.IsInstanceValid(BattleDR.current.activeBoard))
		{
			QueueFree();
			return;
		}
		entity.Modulate = entity.Modulate.Lerp(Main.colorWhite, Main.deltaTime * 0.1f);
		if (cd > 0)
			cd -= Main.deltaTime;
		if (hitcd > 0)
			hitcd -= Main.deltaTime;
		if (sporeCD > 0)
			sporeCD -= Main.deltaTime;
		if (!started)
		{
			// With cd 15, t = 0.5, so the entity is halfway along the curve.
			entity.Position = Common.Beizier(start, mid, targetp, 1 - cd / bulletAngle);
			if (cd <= 0)
			{
				entity.Position = targetp;
				Audio.PlaySound("snd_impact_ch1.wav");
				entity.anim.Play("Push");
				// The first spore comes after half the normal cooldown.
				cd = bulletCD / 2;
				started = true;
			}
		}
		else if (end)
		{
			entity.GlobalPosition = entity.GlobalPosition.Lerp(mid, Main.deltaTime * 0.1f);
		}
		else
		{
			// Push strength grows each tick until it reaches -3 × pushSpd.
			if (hitcd <= 0 && pushing > -pushSpd * 3)
				pushing -= pushSpd * Main.deltaTime * (hitcd > 0 ? 0.75f : 1);
			hitbox.GlobalPosition = entity.GlobalPosition;
			BattleDR.current.activeBoard.timer = 100;
			// The board moves only while its X stays inside ±120.
			if (DWMenu.instance.bulletBoard.Position.X > -maxX && DWMenu.instance.bulletBoard.Position.X < maxX)
			{
				DWMenu.instance.bulletBoard.Position += Vector2.Right * pushing * Main.deltaTime;
			}
			if (cd <= 0)
				SpawnBullet();
		}
	}
	public override void _ExitTree()
	{
		entity.Reparent(BattleDR.current, true);
	}
	private void SpawnBullet()
	{
		// sporeCD keeps spawns at least 15 ticks apart, even when Shot calls this method.
		if (sporeCD <= 0)
		{
			cd = bulletCD;
			var spore = (MoveAhead)BattleDR.NewBullet(bullet, entity.GlobalPosition + offset, this);
			// Random turn between -15 and 30 degrees.
			spore.speed = spore.speed.Rotated(Mathf.DegToRad(Main.RandomRange(-15, bulletAngle)));
			spore.RotationDegrees = Main.RandomRange(0, 360);
			sporeCD = 15;
		}
	}
	private void Shot(Node hitBy, Node thisBullet)
	{
		entity.Modulate = Main.colorGlow;
		// A hit adds a spore only if hitcd has fallen to 10 or less since the last hit.
		if (hitcd <= 10) SpawnBullet();
		hitcd = 20;
		if (hitbox.HP <= 0)
		{
			end = true;
			entity.anim.Play("Hurt");
			bite.Play("Stop");
			// The retreat target is 40 to the right; the end phase moves the entity toward it.
			mid = entity.GlobalPosition + Vector2.Right * 40;
			entity.Modulate = Main.colorWhite;
			entity.CallDeferred("reparent", BattleDR.current);
		}
	}
}
