using Godot;
using System.Collections.Generic;

public partial class WardenGun : Sprite2D
{
	[Export] private Node2D bulletBase;
	[Export] private Node2D point;
	[Export] private AudioStreamPlayer sound;
	private const float speed = 1f;
	private List<Bullet> bullets = new List<Bullet>();
	private float cd = 30;
	private bool ready;
	public class Bullet
	{
		public Node2D obj;
		public Vector2 direction;
	}
	public override void _Ready()
	{
		// Starts clear, so the gun is hidden at first.
		Modulate = Main.colorClear;
		point = GetChild<Node2D>(0);
		sound = GetChild<AudioStreamPlayer>(1);
	}

	public override void _Process(double delta)
	{
		// Fades in from clear before the first shot.
		if (!ready)
		{
			Modulate = Modulate.Lerp(Main.colorWhite, Main.deltaTime * 0.1f);
			ready = Modulate.A > 0.95f;
			return;
		}
		// Every 30 frames a copy of bulletBase leaves point toward the soul.
		cd -= Main.deltaTime;
		if (cd <= 0)
		{
			cd = 30;
			sound.Play();
			Node2D shot = BattleDR.NewBullet(bulletBase, point.GlobalPosition);
			if (shot != null)
				bullets.Add(new Bullet { obj = shot, direction = point.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition) });
		}
		// Runs backward so RemoveAt does not shift shots still to move; a shot off the screen goes.
		for (int i = bullets.Count - 1; i >= 0; i--)
		{
			bullets[i].obj.GlobalPosition += bullets[i].direction * speed * Main.deltaTime;
			if (!GetViewportRect().HasPoint(bullets[i].obj.GetGlobalTransformWithCanvas().Origin))
			{
				bullets[i].obj.QueueFree();
				bullets.RemoveAt(i);
			}
		}
	}
	/// <summary>
	/// Leaving the tree for any reason heals the party and refreshes the HUD.
	/// </summary>
	public override void _ExitTree()
	{
		Party.Heal();
		Party.UpdateHUD(true);
	}
}
