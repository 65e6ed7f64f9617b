/*
 * Each frame, eases the first enemy's entity toward a point that swings vertically around its
 * starting position. Whenever a randomized cooldown runs out while the active board's timer is
 * above 10, it also rings and fires a RingoWave from 40 units above the entity toward the soul. An
 * enemy counts as weakened at half HP or less, or at 50 spare or more, and then about three in ten
 * waves are whitened and set to Normal type.
 */
using Godot;
using System;

public partial class BellShoot : Node2D
{
	[Export]
	private PackedScene bullet;

	[Export]
	private float time = 35, variance = 8, bulletSpeed = 0.9f;

	[Export]
	private AudioStream sound;

	private Entity entity;
	private Vector2 point;
	private Vector2 start;

	private float cd;
	private bool anim;
	private bool weak;

	public override void _EnterTree()
	{
		entity = BattleDR.current.enemies[0].entity;
		entity.Modulate = Main.colorWhite;
		start = entity.GlobalPosition;
		point = Vector2.Up * 40;
		weak = BattleDR.current.enemies[0].HPPercent() <= 0.5f || BattleDR.current.enemies[0].spare >= 50;
	}

	public override void _Process(double delta)
	{
		// The lerp target is the start position plus a sine offset scaled by 70, so the entity
		// trails a vertical swing.
		entity.GlobalPosition = entity.GlobalPosition.Lerp(start + Vector2.Up * (Common.SinOverTime(0.15f) * 70), Main.deltaTime * 0.15f);

		if (cd > 0)
		{
			cd -= Main.deltaTime;
			return;
		}

		if (BattleDR.current.activeBoard.timer > 10)
		{
			// With the defaults 35 and 8, the next shot waits time plus an offset drawn from -8 to
			// 8.
			cd = time + Main.RandomRange(-variance, variance);
			entity.anim.Play(anim ? "Ring1" : "Ring2");
			// Flipping the flag alternates the Ring1 and Ring2 animations on successive shots.
			anim = !anim;

			Audio.PlaySound(sound);

			Vector2 spawn = entity.GlobalPosition + point;

			RingoWave wave = (RingoWave)BattleDR.NewBullet(this.bullet, spawn, this);
			wave.speed = bulletSpeed * spawn.DirectionTo(BattleDR.current.soul.GlobalPosition);
			wave.LookAt(BattleDR.current.soul.GlobalPosition);
			// LookAt aims the wave at the soul, and the added 180 degrees turns it to face away
			// from the soul.
			wave.RotationDegrees += 180;

            if (weak && Main.RandomRange(0, 100) <= 30)
            {
                wave.Modulate = Main.colorWhite;
                wave.type = IBullet.Type.Normal;
            }
        }
	}
}
