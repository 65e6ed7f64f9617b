/*
 * Runs a batting rally between the board's caller entity and a single pink bullet. LateStart is
 * deferred and sets up the entity, the bullet and an unlimited board timer, then Intro plays the
 * charge and the first swing. _Process waits while a swing coroutine runs; a bullet that gets back
 * to the bat is either swung again or ends the rally. A bullet that passes the marker instead
 * bursts into a fan of twelve bullets. BulletHit, fired when the bullet is shot, counts the hit
 * and sends the bullet back toward the bat.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;

public partial class BunBunTennis : Node
{
	
	[Export]
	PackedScene bulletPrefab;
	[Export]
	PackedScene burstPrefab;
	[Export]
	AudioStream batSound;
	[Export]
	AudioStream burstSound;
	[Export]
	AudioStream chargeSound;
	[Export]
	Node2D marker;
	MoveAhead bullet;
	readonly Vector2 offset = new Vector2(-30, -20);
	Entity entity;
	Coroutine busy;
	
	int times = 0;
	bool returning = false;
	float y;
	float x;

	// Called when the node enters the scene tree for the first time.
	public override void _Ready()
	{
		CallDeferred(MethodName.LateStart);
	}

	private void LateStart()
	{
		entity = BattleDR.current.activeBoard.caller.entity;
		entity.Modulate = Main.colorWhite;
		// The infinite timer keeps the board open for as long as the rally lasts; the rally's end
		// or the burst later sets a finite value.
		BattleDR.current.activeBoard.timer = float.PositiveInfinity;
		// The aim point is half the board width left of the board's position, with a random height
		// within 45% of the board height either side.
		y = BattleDR.current.activeBoard.boardSize.Y * 0.45f;
		x = -BattleDR.current.activeBoard.boardSize.X / 2f;
		bullet = (MoveAhead)BattleDR.NewBullet(bulletPrefab, entity.GlobalPosition + offset);
		bullet.OnShot += BulletHit;
		bullet.type = IBullet.Type.Pink;
		bullet.Modulate = Main.instance.partyColors[1];
		busy = Coroutine.Start(Intro(), this);
	}

	private IEnumerator Intro()
	{
		Audio.PlaySound(chargeSound);
		entity.Shake(50);
		entity.anim.Play("BatV1");
		while(entity.shake > 0)
		{
			yield return null;
		}
		yield return BatAnim();
	}

	private IEnumerator BatAnim()
	{
		Audio.PlaySound(batSound, 1, 0.9f).Bus = Audio.reverbBus;
		entity.ShakeAnimChange("BatV2", 10, 1, "snd_wing_ch1.wav");
		bullet.speed = bullet.GlobalPosition.DirectionTo(BattleDR.current.activeBoard.GlobalPosition + new Vector2(x, (float)GD.RandRange(-y, y))) * GetSpeed();
		// Spin grows with each hit and its sign is flipped on every return.
		bullet.rotation = 5 * (times + 1);
		bullet.grazed = false;
		returning = false;
		yield return Coroutine.Wait(30);
		entity.anim.Play(Entity.animStrings[Entity.Animations.Idle]);
	}

	private float GetSpeed()
	{
		// Speed rises by 0.5 per hit, so it is 1.5 at zero hits and 2.5 after two.
		return 1.5f + (times * 0.5f);
	}

	public override void _Process(double delta)
	{
		if(busy?.done == false || !IsInstanceValid(bullet))
			return;
		if(returning)
		{
			// The returning bullet has reached the bat point, which is the entity position plus
			// the offset.
			if(bullet.GlobalPosition.X > entity.GlobalPosition.X + offset.X)
			{
				// After more than four hits, the rally ends with a chance of (times - 3) * 25
				// percent: 50% at five hits and certain from seven on.
				if(busy?.done == false || times > 4 && GD.RandRange(0, 100) < ((times - 3) * 25))
				{
					Coroutine.Stop(busy);
					entity.ShakeAnimChange("BatV1", 10, 1, "snd_laz_c_ch1.wav");
					BattleDR.ShowFloatingText(Texts.common[122], entity.GlobalPosition);
					BattleDR.current.activeBoard.timer = 60;
					// The bullet keeps moving on its own, and disabling this node stops any
					// further batting.
					bullet.ProcessMode = ProcessModeEnum.Always;
					ProcessMode = ProcessModeEnum.Disabled;
				}else
				{
					busy = Coroutine.Start(BatAnim(), this);
				}
			}
		}else
		{
			if(bullet.GlobalPosition.X < marker.GlobalPosition.X)
			{
				Audio.PlaySound(burstSound);
				int Amount = 12;
				for(int i = 0; i < Amount; i++)
				{
					var b = (MoveAhead)BattleDR.NewBullet(burstPrefab, bullet.GlobalPosition);
					b.SetMeta(BattleDR.elecTag, true);
					// Angles run from -80 degrees up to about 66.7 degrees, because i/12 only
					// reaches 11/12; i = 6 flies straight right.
					b.speed = Vector2.Right.Rotated(Mathf.DegToRad(Mathf.Lerp(-80, 80, i / (float)Amount))) * 6;
					b.LookAt(b.GlobalPosition + b.speed);
					b.GlobalRotationDegrees += 90;
				}
				bullet.QueueFree();
				BattleDR.current.activeBoard.timer = 80;
			}
		}
	}

	private void BulletHit(Node hitBy, Node other)
	{
		// Counts the hit and sends the bullet back toward the bat point at the new speed, so
		// _Process can detect its return.
		times++;
		bullet.speed = bullet.GlobalPosition.DirectionTo(entity.GlobalPosition + offset) * GetSpeed();
		bullet.rotation *= -1;
		returning = true;
	}
}
