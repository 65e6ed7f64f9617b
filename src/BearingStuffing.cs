/*
 * Tosses bullets from the first enemy toward the left once the active board's timer reaches 20,
 * one toss at a time. _Process counts down cd and starts the Spawn coroutine, which plays the
 * throw animation, waits, plays a sound, fires the bullet and adds it to pool.
 */
using Godot;
using System.Collections.Generic;

public partial class BearingStuffing : Node2D
{
	[Export] public PackedScene bulletBase;
	[Export] private float cooldown = 40;
	[Export] private float variance = 8;
	[Export] private float tossSpd = 1;
	[Export] private float angleVariance = 15;
	private float cd;
	public List<BearingStuffingBullets> pool = new List<BearingStuffingBullets>();
	Entity entity;
	public readonly float[] scales = new float[] { 0, 0.35f, 0.65f, 1 };
	public readonly StringName size = "Size";

	public readonly StringName stuffanim = "Stuffing1";
	public readonly StringName sound = "snd_swing.wav";

	Coroutine toss;
	public override void _EnterTree()
	{
		entity = BattleDR.current.enemies[0].entity;
		entity.Modulate = Main.colorWhite;
		// The first toss comes after 5 time units instead of a full cooldown.
		cd = 5;
	}
	/// <summary>
	/// With cooldown 40 and variance 8, the next delay falls between 32 and 48.
	/// </summary>
	void SetCD() => cd = cooldown + Main.RandomRange(-variance, variance);
	public override void _Process(double delta)
	{
		// Waits while the previous toss coroutine is still running.
		if (toss?.done == false || BattleDR.current.activeBoard.timer < 20) return;
		if (cd > 0) {cd -= Main.deltaTime; return;}
		SetCD();
		toss = Coroutine.Start(Spawn(), this, false, false);
	}

	System.Collections.IEnumerator Spawn()
	{
		entity.anim.Play(stuffanim);
		for (float wait = 0; wait < 15; wait+=Main.deltaTime) {yield return null;}
		Audio.PlaySound(sound);
		BearingStuffingBullets bullet = (BearingStuffingBullets)BattleDR.NewBullet(bulletBase, entity.GlobalPosition + new Vector2(-50, -25), this);
		bullet.source = this;
		// Aims within angleVariance degrees of straight left.
		bullet.speed = Vector2.Left.Rotated(Mathf.DegToRad(Main.RandomRange(-angleVariance, angleVariance))) * tossSpd;
		bullet.homing = 0.005f;
		bullet.OnShot += bullet.Break;
		pool.Add(bullet);
		
	}

	
}
