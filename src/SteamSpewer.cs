/*
 * Fires bursts of bullets from every point, gated by an optional save flag: a long wait, then
 * bulletAmt volleys spaced by shorter waits, repeating.
 */
using Godot;

public partial class SteamSpewer : Node2D
{
	[Export] private PackedScene bullet;
	[Export] private float delay = 60;
	[Export] private float delayPerBullet = 10;
	[Export] private int bulletAmt = 3;
	[Export] private VisibleOnScreenNotifier2D[] visibles;
	[Export] AudioStreamPlayer sound;
	[Export] Node2D[] points;
	[Export] Vector2 direction = Vector2.Down * 0.75f;
	[Export] SaveFile.Flags needsFlag = SaveFile.Flags.None;

	/// <summary>
	/// cd times the gap before a burst and bcd the gap between volleys; both tick down by
	/// Main.deltaTime, not delta.
	/// </summary>
	float cd, bcd;
	int volleys;
	public override void _EnterTree()
	{
		cd = delay;
	}

	public override void _Process(double delta)
	{
		if (needsFlag != SaveFile.Flags.None && !SaveFile.HasFlag(needsFlag)) return;

		if (cd > 0) { cd -= Main.deltaTime; return; }
		if (bcd > 0) { bcd -= Main.deltaTime; return; }

		// The sound plays at most once per volley, and only if any notifier is on screen.
		foreach (var vis in visibles)
		{
			if (vis.IsOnScreen())
			{
				sound.Play();
				break;
			}
		}

		for (int i = 0; i < points.Length; i++)
		{
			((MoveAhead)BattleDR.NewBullet(bullet, points[i].GlobalPosition, this)).speed = direction;
		}

		volleys++;
		// With bulletAmt 3, the third volley restarts the full delay.
		if (volleys >= bulletAmt)
		{
			cd = delay;
			volleys = 0;
		}
		else
		{
			bcd = delayPerBullet;
		}
	}
}
