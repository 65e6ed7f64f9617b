/*
 * Runs an attack where taps drip droplet bullets until each is closed, with the board timer held
 * at infinity meanwhile. Droplets falling below the liquid are freed and raise it; if it rises far
 * enough, the timer is zeroed. Closing every tap sets the timer to 60.
 */
using Godot;

public partial class JoeTaps : Node2D
{
	[Export] public AudioStream shakeSound;
	[Export] private Node2D mask;
	[Export] private PackedScene droppletPrefab;
	[Export] private JoeTapHit[] taps;
	[Export] private Node2D[] points;
	[Export] private IBullet liquid;
	/// <summary>
	/// One cooldown per tap, indexed by tap, so taps can hold at most two entries.
	/// </summary>
	private float[] cd = new float[2];
	private float delay;
	private System.Collections.Generic.List<IBullet> bullets = new();

	public override void _EnterTree()
	{
		Coroutine.Start(BattleDR.current.SwitchSoulRotation(180, true, true), this);
		BattleDR.current.activeBoard.timer = float.PositiveInfinity;

		for (int i = 0; i < taps.Length; i++)
		{
			taps[i].parent = this;
		}
	}

	public void TapClosedFunc()
	{
		for (int i = 0; i < taps.Length; i++)
		{
			if (!taps[i].closed)
			{
				return;
			}
		}
		BattleDR.current.activeBoard.timer = 60;
	}

	public override void _Process(double delta)
	{
		// flow
		for (int i = 0; i < taps.Length; i++)
		{
			if (cd[i] > 0)
			{
				cd[i] -= Main.deltaTime;
			}
			else if (!taps[i].closed)
			{
				// Only the first droplet of a burst falls straight down; extras tilt up to five
				// degrees.
				cd[i] = GD.RandRange(30, 90);
				for (int a = 0, count = GD.RandRange(1, 2); a < count; a++)
				{
					MoveAhead bullet = (MoveAhead)BattleDR.NewBullet(droppletPrefab, taps[i].GlobalPosition, mask);
					bullet.speed = (a == 0 ? Vector2.Down : Vector2.Down.Rotated(Mathf.DegToRad(GD.RandRange(-5, 5)))) * (float)GD.RandRange(.85f, 1.2f);
					bullets.Add(bullet);
				}
			}
		}

		// spill
		for (int i = bullets.Count - 1; i >= 0; i--)
		{
			if (bullets[i].GlobalPosition.Y > liquid.GlobalPosition.Y)
			{
				bullets[i].QueueFree();
				bullets.RemoveAt(i);
				liquid.GlobalPosition += Vector2.Up * 2.5f;
				if (liquid.Position.Y < 5)
				{
					BattleDR.current.activeBoard.timer = 0;
				}
			}
		}
	}
}
