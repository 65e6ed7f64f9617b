/*
 * Runs a support attacker that, depending on which act the entity's latest battle data holds,
 * starts one of two endless coroutines and stores it in busy, so the base class stops calling
 * Behavior while it runs. Dodge keeps dropping one reused bullet from above the soul's column and
 * adds spare when a drop finishes without the player being hurt. Follow spawns a faded bullet that
 * steers toward a recorded soul position and leaves dots at the soul.
 */
using Godot;
using System;
using System.Collections;

public partial class SnipperBehavior : SupportBulletBase
{
	[Export] AudioStream dashSound;
	[Export] PackedScene dot;

	readonly PackedScene bulletPrefab = GD.Load<PackedScene>("res://Objects/Bullets/SnipperBullet.tscn");
	MoveAhead bullet;

	/// <summary>
	/// Static, so all instances share it: successive Follow calls wait 0, 20, then 40 (count times
	/// delay) before chasing.
	/// </summary>
	static int count;
	/// <summary>
	/// Indexed by enemies.Count - 1, so one, two or three enemies scale drop speed by 1, 0.8 or
	/// 0.75.
	/// </summary>
	readonly float[] mult = new float[] {1f, 0.8f, 0.75f};
	const int delay = 20;

	public override void Start()
	{
		count = 0;
	}

	public override void Behavior()
	{
		if(entity.battleData.latestAct.Contains(Acts.IDs.SnipperDodge))
		{
			busy = Coroutine.Start(Dodge());
		}
		else if(entity.battleData.latestAct.Contains(Acts.IDs.SnipperFollow))
		{
			busy = Coroutine.Start(Follow());
		}
	}

	IEnumerator Dodge()
	{
		// Staggers enemies by position, e.g. posID 2 waits 60.
		yield return Coroutine.Wait(entity.battleData.posID * 30);
		while(true)
		{
			Audio.PlaySound(dashSound);
			// A new bullet is made only when none exists yet or the last one was freed.
			if(!IsInstanceValid(bullet))
			{
				BattleDR.current.activeBoard.AddChild(bullet = bulletPrefab.Instantiate<MoveAhead>(), false, Node.InternalMode.Disabled);
				bullet.RotationDegrees = 90;
				bullet.Scale = Vector2.One * 0.5f;
				// avoid invisible dots covering arena
				if(BattleDR.current.enemies.Count == 3)
				{
					bullet.GetChild(1, false).GetChild<Node2D>(0, false).Visible = false;
				}
			}
			// Created before the drop so a hurt during this pass completes it by the check below.
			var playerHurt = ToSignal(BattleDR.current, BattleDR.SignalName.PlayerHurtSignal);
			bullet.GlobalPosition = BattleDR.current.activeBoard.GlobalPosition +
				new Vector2(BattleDR.current.activeBoard.ToLocal(BattleDR.current.soul.GlobalPosition).X, -80);
			// Example: a roll of 3 with two enemies gives a downward speed of 2.4.
			bullet.speed = Vector2.Down * (float)GD.RandRange(2d, 3.15d) * mult[BattleDR.current.enemies.Count - 1];
			bullet.speed = bullet.speed.Rotated(Mathf.DegToRad((float)GD.RandRange(-2d, 2d)));
			while(bullet.Position.Y < 50)
			{
				yield return null;
			}
			// Adds 10 spare only while spare is below 100.
			if(!playerHurt.IsCompleted && entity.battleData.spare < 100)
			{
				Acts.AddSpare(entity.battleData, 10, true);
			}

			if(BattleDR.current.enemies.Count > 1)
			{
				yield return Coroutine.Wait(GD.RandRange(10, 30));
			}
		}
	}

	IEnumerator Follow()
	{
		BattleDR.current.activeBoard.AddChild(bullet = bulletPrefab.Instantiate<MoveAhead>(), false, Node.InternalMode.Disabled);
		bullet.Modulate = Main.colorClear;
		bullet.GetChild(1, false).GetChild<Node2D>(0, false).Visible = false;
		bullet.GlobalPosition = BattleDR.current.GlobalPosition +
			new Vector2(BattleDR.current.activeBoard.ToLocal(BattleDR.current.soul.GlobalPosition).X, -BattleDR.current.activeBoard.boardSize.Y / 2f - 20);
		bullet.RotationDegrees = 90;
		bullet.Scale = Vector2.One * 0.5f;
		Coroutine wait = null;
		if(count > 0)
		{
			wait = Coroutine.Start(Coroutine.Wait(count * delay));
		}
		count++;

		float dotCounter = 0;

		// With count at zero, wait is null and this loop is skipped.
		while(wait?.done == false)
		{
			yield return null;
		}

		while(true)
		{
			bullet.Modulate = bullet.Modulate.Lerp(Main.colorWhite, Main.deltaTime * 0.1f);
			// soulPos must hold at least 21 entries before entry 20 can be aimed at.
			if(BattleDR.current.soulPos.Count <= delay)
			{
				yield return null;
			}
			else
			{
				bullet.LookAt(BattleDR.current.soulPos[delay]);
				bullet.speed = bullet.GlobalPosition.DirectionTo(BattleDR.current.soulPos[delay]) * 0.75f;

				dotCounter += Main.deltaTime;
				// Spawns a dot once 10 units of deltaTime have accumulated.
				if(dotCounter >= 10)
				{
					dotCounter = 0;
					Node2D newDot;
					BattleDR.current.activeBoard.AddChild(newDot = dot.Instantiate<Node2D>(), false, Node.InternalMode.Disabled);
					newDot.GlobalPosition = BattleDR.current.soul.GlobalPosition;
					newDot.Scale *= 0.3f;
				}

				yield return null;
			}
		}
	}
}
