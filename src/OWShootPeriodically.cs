/*
 * Fires aimed bullets at the player's soul on a repeating countdown, but only outside battle,
 * while the player's dangerZoneCD is positive and this notifier is on screen. It keeps a list of
 * its shots so they can be freed when it leaves the tree.
 */
using Godot;
using System.Collections.Generic;

public partial class OWShootPeriodically : VisibleOnScreenNotifier2D {
	[Export] private Node2D point;
	[Export] private PackedScene bullet;
	[Export] private AudioStream sound;
	[Export] private float delay = 120;
	[Export] private float angleFix;
	[Export] private float speed = 1;
	[Export] private bool destroyBulletsOnFree = true;

	List<Node2D> bullets = new();
	private float cd;

	public override void _EnterTree() {
		// Starting at half the delay makes the first shot come sooner than the later ones; with
		// delay 120, the first shot comes after 60 units.
		cd = delay/2;
		Visible = true;
	}

	public override void _Process(double delta) {
		if (BattleDR.current==null && Player.instance.dangerZoneCD > 0 && IsOnScreen()) {
			cd -= Main.deltaTime;

			if (cd <= 0) {
				cd = delay;

				if (sound!=null) Audio.PlaySound(sound);
				MoveAhead shot = (MoveAhead)BattleDR.NewBullet(bullet, point.GlobalPosition, Room.current);
				shot.LookAt(Player.entity.soul.GlobalPosition);
				shot.RotationDegrees += angleFix;
				shot.ZIndex = 1;
				// The velocity is the unit direction to the soul scaled by speed, so the shot's
				// speed does not depend on its distance.
				shot.speed = shot.GlobalPosition.DirectionTo(Player.entity.soul.GlobalPosition)*speed;
				var areas = Common.FindChildOfType<Area2D>(shot);
				areas[0].CollisionLayer = 8;
				areas[0].CollisionMask = 8;

				// Dropping shots that have already been freed before adding the new one keeps the
				// list from growing without bound.
				bullets.RemoveAll(x => !IsInstanceValid(x));
				bullets.Add(shot);
			}

		}
	}

	public override void _ExitTree() {
		// Only shots that still exist are queued for freeing.
		if (destroyBulletsOnFree) {
			for (int i = 0; i < bullets.Count; i++) {
				if (IsInstanceValid(bullets[i])) bullets[i].QueueFree();
			}
		}
	}
}
