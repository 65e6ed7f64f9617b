/*
 * On ready, makes the calling entity point, plays a sound and turns the soul 180 degrees. Each
 * frame it spawns page bullets at random intervals, sways and tilts them as they fall, and frees
 * them below y 200. It also sweeps a scissor sprite between x -200 and 200. ScissorCut replaces a
 * page held by a Blank with two pieces flung upward and drops its tracking entry.
 */
using Godot;
using System.Collections.Generic;

public partial class HonvichCut : Node2D
{
	[Export] private Sprite2D snipper;
	[Export] private Node2D pageNormal;
	[Export] private Node2D pageCut1;
	[Export] private Node2D pageCut2;
	[Export] private AudioStream dashSound;
	[Export] private AudioStream pointSound;
	public override void _Ready()
	{

		Entity entity = BattleDR.current.activeBoard.caller.entity;
		entity.Modulate = Main.colorWhite;
		entity.anim.Play("Point");
		Audio.PlaySound(pointSound, 1, 1);
		Coroutine.Start(BattleDR.ActEffect(entity));
		Coroutine.Start(BattleDR.current.SwitchSoulRotation(180));
	}

	float cd = 0;
	float scd = 0;
	float soundcd = 0;

	private List<BulletData> bullets = new();
	public class BulletData
	{
		public int variance;
		public IBullet bullet;
		public float startX;
	}
	private const float scissorSpeed = 3.5f;
	private const float fallSpeed = 0.75f;
	public override void _Process(double delta)
	{
		if (soundcd > 0)
			soundcd -= Main.deltaTime;

		if (cd > 0)
			cd -= Main.deltaTime;
		else
		{
			// The next spawn waits a random whole 15 to 40 units of Main.deltaTime.
			cd = GD.RandRange(15, 40);
			BulletData page = new();
			page.variance = GD.RandRange(0, 500);
			page.startX = GD.RandRange(-35, 35);
			page.bullet = (IBullet)BattleDR.NewBullet(pageNormal, new(page.startX, -150));
			bullets.Add(page);
		}
		// Walks backwards so RemoveAt doesn't skip the entry shifted into slot i.
		for (int i = bullets.Count - 1; i >= 0; i--)
		{
			if (!GodotObject.IsInstanceValid((GodotObject)bullets[i].bullet))
			{
				bullets.RemoveAt(i);
				continue;
			}
			// X is rebuilt from startX every frame instead of added to, so sway never builds up;
			// only Y advances, by fallSpeed.
			bullets[i].bullet.Position = new Vector2(
				bullets[i].startX + Common.SinOverTime(0.2f, bullets[i].variance) * 20,
				bullets[i].bullet.Position.Y + fallSpeed * Main.deltaTime
			);
			// Tilt follows sway: a page 10 right of startX is rotated 100 degrees.
			bullets[i].bullet.RotationDegrees = 90 + (bullets[i].bullet.Position.X - bullets[i].startX);
			if (bullets[i].bullet.Position.Y > 200)
			{
				((Node)bullets[i].bullet).QueueFree();
				bullets.RemoveAt(i);
			}
		}

		// FlipH also serves as the direction flag, true meaning moving right.
		if (snipper.FlipH)
		{
			snipper.Position += Vector2.Right * Main.deltaTime * scissorSpeed;
			if (snipper.Position.X > 200)
				snipper.FlipH = false;
		}
		else
		{
			snipper.Position += Vector2.Left * Main.deltaTime * scissorSpeed;
			if (snipper.Position.X < -200)
				snipper.FlipH = true;
		}
	}

	private void ScissorCut(Node2D page)
    {
		if (page.GetParent() is Blank blank)
        {
			var piece1 = BattleDR.NewBullet(pageCut1, page.GlobalPosition) as BasicGravity;
			piece1.direction = (Vector2.Up.Rotated(Mathf.DegToRad(GD.RandRange(-15, 15)))) * (float)GD.RandRange(1.0, 3.0);

			var piece2 = BattleDR.NewBullet(pageCut2, page.GlobalPosition) as BasicGravity;
			piece2.direction = (Vector2.Up.Rotated(Mathf.DegToRad(GD.RandRange(-15, 15)))) * (float)GD.RandRange(1.0, 3.0);

            // soundcd limits the dash sound to once per 40 units when several pages are cut close
            // together.
            if (soundcd <= 0)
            {
				Audio.PlaySound(dashSound, 1, 1);
				soundcd = 40;
			}

			// Removes the cut page's entry so _Process stops moving it.
			for (int i = 0; i < bullets.Count; i++)
				if (bullets[i].bullet == blank)
				{
					bullets.RemoveAt(i);
					break;
				}
			blank.QueueFree();
		}
	}
}
