/*
 * Runs an attack in which the first enemy fires spheres that bounce around the board. _Process
 * waits out a cooldown and starts the Shoot coroutine only when no earlier one is still running.
 * Shoot plays wind-up and swing animations with sounds, spawns a sphere, then either ends the
 * attack or sets a cooldown of 25. A weakened enemy (HP at or below half, or spare at 50 or more)
 * gets a longer board timer and two spheres; otherwise there is one. The first sphere watches for
 * contact with the second and pushes both apart.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

public partial class AxisSphere : Node2D
{
	public class Sphere
	{
		public AxisSphereSphere obj;
		public Area2D area;
		public bool inside;
	}

	private List<Sphere> spheres = new();

	[Export] private Node2D sphere;

	private Entity entity;
	private float cd;
	private bool weak, done;
	private Coroutine shoot;
	private Rect2 rect;

	private const float spd = 1.1f;

	public override void _EnterTree()
	{
		rect = new Rect2(GlobalPosition, BattleDR.current.activeBoard.boardSize * 0.9f);

		entity = BattleDR.current.enemies[0].entity;
		weak = (entity.battleData.HPPercent() <= 0.5f || entity.battleData.spare >= 50);
		entity.Modulate = Main.colorWhite;

		// Lengthens the board timer by 35%, so 300 becomes 405.
		if (weak) BattleDR.current.activeBoard.timer *= 1.35f;
	}

	public override void _Process(double delta)
	{
		// A null shoot passes this check, so the first volley can start; an unfinished coroutine
		// blocks a new one.
		if (done || shoot?.done == false) return;

		if (cd > 0)
		{
			cd -= Main.deltaTime;
			return;
		}

		shoot = Coroutine.Start(Shoot());
	}

	private IEnumerator Shoot()
	{
		Audio.PlaySound("snd_electric_talk.wav", 1);

		entity.anim.Play("Shoot1");
		var c = 0f;
		while (c < 30)
		{
			yield return null;
			c += Main.deltaTime;
		}

		Audio.PlaySound("snd_swing.wav", 1);

		entity.anim.Play("Shoot2");
		c = 0;
		while (c < 7)
		{
			yield return null;
			c += Main.deltaTime;
		}

		// Every sphere after the first is spawned blue.
		NewSphere(spheres.Count > 0);

		c = 0;
		while (c < 20)
		{
			yield return null;
			c += Main.deltaTime;
		}

		// Setting done stops _Process from starting any further volley.
		if (spheres.Count == (weak ? 2 : 1)) done = true;
		else cd = 25;

		entity.anim.Play("Idle");
	}

	private void SphereHit(Node other)
	{
		Audio.PlaySound("snd_ceroba_shield_impact.wav", 1, 0.9f);
		// Reads both list entries, so it needs the second sphere to exist. Each speed becomes a
		// unit vector pointing away from the other sphere, which drops any earlier magnitude.
		spheres[0].obj.speed = -spheres[0].obj.GlobalPosition.DirectionTo(spheres[1].obj.GlobalPosition);
		spheres[1].obj.speed = -spheres[1].obj.GlobalPosition.DirectionTo(spheres[0].obj.GlobalPosition);
	}

	private void NewSphere(bool blue = false)
	{
		var ball = (AxisSphereSphere)BattleDR.NewBullet(in sphere, entity.GlobalPosition + new Vector2(-10, -35), this);
		ball.data = new Sphere() { obj = ball, area = ball.GetChild<Area2D>(0) };
		ball.data.area.BodyEntered += ball.WallHit;

		// Only the first sphere subscribes, so one contact runs the handler once rather than once
		// per sphere.
		if (spheres.Count == 0) ball.data.area.AreaEntered += SphereHit;
		spheres.Add(ball.data);

		// Heads left, turned 25 degrees up or down at random; the first sphere moves at 1.1 × 1.2
		// = 1.32, a blue one at 1.1.
		ball.speed = Vector2.Left.Rotated(Mathf.DegToRad(GD.RandRange(0, 1) == 0 ? -25 : 25)) * spd * (!blue ? 1.2f : 1);
		if (blue)
		{
			ball.Modulate = Main.colorCyan;
			ball.type = IBullet.Type.Blue;
		}
	}
}
