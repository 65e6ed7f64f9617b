/*
 * Runs a drilling attack in which the caller's entity rises above the board, charges, and then
 * repeatedly dives along its own Y axis, reappearing above the board near the soul while a hitbox
 * follows it. Needles are held at fixed points for the attack's whole life: two of them, or four
 * once progress reaches half, when 60 is also added to the board timer. Each state change waits
 * until busy has finished. On exit, the entity's trail, speed, rotation and Z index are restored
 * and the needles are freed.
 */
using Godot;
using System.Collections;

public partial class PinstripeDrill : Node2D
{
	[Export] PackedScene needlePrefab;
	[Export] AudioStream chargeSound;
	[Export] AudioStream drillSound;
	[Export] AudioStream appearSound;

	[Export] IBullet hitbox;
	IBullet[] bullets;
	private Entity entity;
	private byte state;
	private Vector2 sp;
	private Vector2 tp;
	private Coroutine busy;
	private bool hard;
	private int zindex;

	public override void _EnterTree()
	{
		entity = BattleDR.current.activeBoard.caller.entity;
		Audio.PlaySound(appearSound);
		entity.anim.Play("SouthFloat");
		hard = entity.battleData.GetProgress() >= 0.5f;
		bullets = new IBullet[hard ? 4 : 2];
		for (int i = 0; i < bullets.Length; i++)
		{
			// Each needle's move loop runs until the needle leaves the tree, so none of them is
			// kept in busy.
			bullets[i] = (IBullet)BattleDR.NewBullet(needlePrefab, Vector2.Up * 30f, entity, true);
			bullets[i].Modulate = Main.colorClear;
			bullets[i].Scale *= 1.35f;
			// Needle coroutines run until exit, so none of them is kept in busy.
			Coroutine.Start(MoveToPos(bullets[i], i), this);

			bullets[i].AddChild(new TrailLite { target = bullets[i].GetChild<Sprite2D>(0) });
		}
		if (hard)
		{
			BattleDR.current.activeBoard.timer += 60f;
		}
		entity.GlobalPosition = BattleDR.current.activeBoard.GlobalPosition + Vector2.Up * 40f;
		busy = Coroutine.Start(Common.Move(entity, entity.GlobalPosition + Vector2.Up * 20f, 30f), this);
		entity.Modulate = Main.colorWhite;
		zindex = entity.ZIndex;
		entity.ZIndex = 4096;
	}

	IEnumerator MoveToPos(IBullet bullet, int i)
	{
		while (bullet.IsInsideTree())
		{
			// The x offsets are 0, -30, -60 and -75 for i from 0 to 3, and all sit at y -200.
			bullet.GlobalPosition = Vector2.Up * 200f + Vector2.Left * (i * 30 - (i == 3 ? 15 : 0));
			bullet.GlobalRotation = 0f;
			// Undoes the 1.35 enlargement applied at creation, playing the appear sound, whenever
			// the scale isn't 1.
			if (bullet.Scale.X != 1f)
			{
				bullet.Scale = Vector2.One;
				Audio.PlaySound(appearSound);
			}
			yield return null;
		}
	}
	public override void _Process(double delta)
	{
		if (busy?.done == false) return;
		switch (state)
		{
			case 0:
				entity.anim.Play("Drill");
				Audio.PlaySound(chargeSound);
				entity.anim.SpeedScale = 3f;
				state = 1;
				entity.doTrail = true;
				busy = Coroutine.Start(Common.Move(entity, entity.GlobalPosition + Vector2.Up * 10f, 30f), this);
				entity.Shake(30f, 1f);
				busy.onEnd += DrillSound;
				break;
			case 1:
				hitbox.GlobalPosition = entity.GlobalPosition;
				entity.GlobalPosition += entity.Transform.Y * Main.deltaTime * (hard ? 4.85f : 4f);//20vps/4spv
				// A point more than 180 below the board's centre, in the board's local space,
				// marks the end of a pass.
				if (BattleDR.current.activeBoard.ToLocal(entity.GlobalPosition).Y > 180f)
				{
					// With under 5 left, the timer is zeroed and the entity stays where it is, so
					// the passes stop.
					if (BattleDR.current.activeBoard.timer < 5f)
					{
						BattleDR.current.activeBoard.timer = 0f;
						break;
					}
					if (hard)
					{
						entity.GlobalPosition = new Vector2(BattleDR.current.soul.GlobalPosition.X + GD.RandRange(-200, 200), BattleDR.current.activeBoard.GlobalPosition.Y - 180f);
						// LookAt aims +X at the soul; turning back 90 degrees points +Y, the
						// direction of travel, at the soul instead.
						entity.LookAt(BattleDR.current.soul.GlobalPosition);
						entity.GlobalRotationDegrees += -90f;
					}
					else entity.GlobalPosition = new Vector2(BattleDR.current.soul.GlobalPosition.X + GD.RandRange(-15, 15), BattleDR.current.activeBoard.GlobalPosition.Y - 180f);
					Audio.PlaySound(drillSound);
					for (int i = 0; i < bullets.Length; i++)
					{
						// Grazed flags are cleared at the start of every pass.
						bullets[i].grazed = false;
					}
					hitbox.grazed = false;
				}
				else
				{
					// Holding the timer at 3 or more during a pass means the under-5 check above
					// can only end the attack once a pass is over.
					if (BattleDR.current.activeBoard.timer < 3f) BattleDR.current.activeBoard.timer = 3f;
				}
				break;
		}
	}
	void DrillSound()
	{
		Audio.PlaySound(drillSound);
	}
	public override void _ExitTree()
	{
		entity.doTrail = false;
		entity.anim.SpeedScale = 1f;
		entity.GlobalRotationDegrees = 0f;
		entity.ZIndex = zindex;
		for (int i = 0; i < bullets.Length; i++)
		{
			bullets[i].QueueFree();
		}
	}
}
