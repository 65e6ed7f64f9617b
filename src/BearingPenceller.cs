/*
 * Four entities take staggered turns rising from below to the height jumpY, throwing one bullet
 * aimed at the soul at the top, then sinking back past startY and waiting a random delay before
 * jumping again. _Ready plays the caller's toss effect and sets the starting delays, and _Process
 * then drives each entity on its own through the per-index arrays jumpTimes and goingDown.
 */
using Godot;
public partial class BearingPenceller : Node2D
{
	[Export] private Entity[] pencellers;
	[Export] private PackedScene bullet;
	[Export] private AudioStream jumpSound, startSound, tossSound;
	private float[] jumpTimes = new float[4];
	private bool[] goingDown = new bool[4];
	private readonly StringName jumpAnim = "Jump",
	tossAnim = "Toss";

	const float jumpY = 40;
	const float startY = 200;
	const float maxSpd = 4, minSpd = 1;
	public override void _Ready()
	{
		var caller = BattleDR.current.activeBoard.caller.entity;
		caller.anim.Play(tossAnim);
		caller.Modulate = Main.colorWhite;
		Coroutine.Start(BattleDR.ActEffect(caller, true));
		Audio.PlaySound(startSound);

		for (int i = 0; i < 4; i++)
		{
			// Starting delays are 0, 30, 60 and 90, counted down by Main.deltaTime, so the
			// entities jump one after another.
			jumpTimes[i] = i * 30;
			pencellers[i].anim.ProcessMode = ProcessModeEnum.Always;
			// The last two entities are mirrored horizontally.
			if (i >= 2) pencellers[i].Scale = new(-1, 1);
		}
	}
	public override void _Process(double delta)
	{
		for (int i = 0; i < 4; i++)
		{
			if (jumpTimes[i] > 0) jumpTimes[i] -= Main.deltaTime;
			else
			{
				// Speed scales with distance from jumpY, clamped to 1..4: rising from Y 200 gives
				// 160/20 = 8, clamped to 4, while at Y 50 it gives 10/20 = 0.5, raised to 1.
				float step = Mathf.Clamp(Mathf.Abs(pencellers[i].Position.Y - jumpY) / (goingDown[i] ? 10 : 20), minSpd, maxSpd) * Main.deltaTime;
				if (!goingDown[i]) //処理
				{
					pencellers[i].anim.Play(jumpAnim);
					pencellers[i].Position += Vector2.Up * step; //ジャンプ値をもらって移動させる
					if (pencellers[i].Position.Y < jumpY)//ジャンプ頂点
					{
						Audio.PlaySound(tossSound);
						pencellers[i].anim.Play(tossAnim);
						var p = (MoveAhead)BattleDR.NewBullet(bullet, pencellers[i].GlobalPosition + Vector2.Up * 25);
						p.speed = p.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition) * (float)GD.RandRange(1.5, 2);
						p.LookAt(BattleDR.current.soul.GlobalPosition);
						p.GlobalRotationDegrees -= 90;
						goingDown[i] = true;
					}
				}
				else //下がる
				{
					pencellers[i].Position += Vector2.Down * step; //ジャンプ値をもらって移動させる
					if (pencellers[i].Position.Y > startY)
					{
						// Waits a random 0 to 20 before the next rise.
						jumpTimes[i] = GD.RandRange(0, 20);
						Audio.PlaySound(jumpSound);
						goingDown[i] = false;
						pencellers[i].anim.Play(jumpAnim);
					}
				}
			}
		}
	}
}
