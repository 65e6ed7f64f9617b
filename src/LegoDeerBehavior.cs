/*
 * A deer helper slides 30 units right while raised above other sprites, then alternates between a
 * charge animation and firing a cyan Blue bullet aimed at the soul. Start saves the position and
 * z-index; End puts both back. Behavior is a three-state timer: state 0 waits out the slide, state
 * 1 charges and then shoots, and state 2 rests before returning to state 1.
 */
using System.Collections.Generic;
using Godot;
using static Godot.GD;

public partial class LegoDeerBehavior : SupportBulletBase
{
	[Export] public Node2D point;
	[Export] public Node2D headTop;

	[Export] private PackedScene bullet;
	[Export] private AudioStream bulletSound;
	[Export] private AudioStream headSound;
	private float cd;
	private float time;
	private int state;
	private readonly StringName chargeAnim = "DragonCharge";
	private readonly StringName shootAnim = "DragonShoot";
	private int zindex;

	private Vector2 pos;

	public override void Start()
	{
		cd = 0;
		state = 0;
		// This one value is both the slide's duration and state 0's wait, so charging begins only
		// after the slide ends.
		time = 50;

		pos = entity.GlobalPosition;
		entity.anim.Play("Change");

		zindex = entity.ZIndex;
		entity.ZIndex = 4000;
		Audio.PlaySound(headSound);
		Coroutine.Start(
			Common.Move(entity, entity.GlobalPosition + Vector2.Right * 30, time)
		);
	}

	public override void Behavior()
	{
		// No state advances until the active board's timer reaches 10.
		if (BattleDR.current.activeBoard.timer < 10) return;
		switch (state)
		{
			case 0:
				if (cd < time)
				{
					cd += Main.deltaTime;
					break;
				}

				state = 1;
				cd = 0;
				time = RandRange(30, 50);
				break;
			case 1:
				entity.anim.Play(chargeAnim);
				if (cd < time)
				{
					cd += Main.deltaTime;
					break;
				}

				Shoot();
				time = RandRange(40, 60);
				cd = 0;
				state = 2;
				break;
			case 2:
				if (cd < time)
				{
					cd += Main.deltaTime;
					break;
				}

				state = 1;
				time = RandRange(40, 70);
				cd = 0;
				break;
		}
	}

	private void Shoot()
	{
		entity.anim.Play(shootAnim);

		var shot = (MoveAhead)BattleDR.NewBullet(bullet, point.GlobalPosition);
		// The aim is taken once, at the soul's current position, so the shot does not track it
		// afterwards.
		shot.speed = shot.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition) * 1.2f;
		shot.type = IBullet.Type.Blue;
		shot.Modulate = Main.colorCyan;

		Audio.PlaySound(bulletSound);
	}

	public List<Node2D> hats = new List<Node2D>();

	public override void End()
	{
		// Undoes the raised layer and the 30-unit slide from Start.
		entity.ZIndex = zindex;
		entity.GlobalPosition = pos;
		base.End();
	}
}
