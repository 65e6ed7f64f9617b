/*
 * Runs a card attack for the Clippy enemies in the battle. On entering the tree it picks the
 * Clippy enemies that join, marks them busy and gives each a staggered start delay. Each frame
 * after its delay, a joined enemy spawns one card, which then drifts left while bobbing above a
 * baseline. When a card passes the left bound it is sent back to its start and reused. Leaving the
 * tree clears the busy marks.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class ClippySolitaire : Node2D
{
	/// <summary>
	/// participants and bullets are parallel lists: index i in one always matches index i in the
	/// other, since both are filled together and walked together.
	/// </summary>
	private List<Entity> participants = new();
	private List<Bullets> bullets = new();
	private float y;
	private float x;

	[Export] private PackedScene card;
	[Export] private AudioStream launchSound;

	/// <summary>
	/// Horizontal step per frame; it is negative so cards travel left toward x.
	/// </summary>
	private float spd = -6;
	private readonly Vector2 offset = new(-20, -30);
	private readonly StringName busyTag = "Busy";

	public class Bullets
	{
		public ClippyBullets obj;
		public Entity from;
		
		public float delay;
		public float time;
		public Vector2 start;
	}
	
	public override void _EnterTree()
	{
		int count = 0;
		for (int i = 0; i < BattleDR.current.enemies.Count; i++)
		{
			if (BattleDR.current.enemies[i].id == Entity.IDs.Clippy
			&& !participants.Contains(BattleDR.current.enemies[i].entity)
			&& !BattleDR.current.enemies[i].latestAct.Contains(Acts.IDs.ClippyHelp))
			{
				// The enemy whose board is active always joins; any other Clippy joins when the
				// roll lands in 35..100, which is 66 of the 101 possible values.
				if (BattleDR.current.enemies[i].entity == BattleDR.current.activeBoard.caller.entity || GD.RandRange(0, 100) >= 35)
				{
					participants.Add(BattleDR.current.enemies[i].entity);
					// The delay grows with join order: the first joiner fires at once (0), the
					// second after 40–60 and the third after 80–120, all counted down by
					// Main.deltaTime.
					bullets.Add(new Bullets() {from = participants[^1], delay = count * GD.RandRange(40, 60),
					start = participants[count].GlobalPosition + offset});
					participants[count].Modulate = Main.colorWhite;
					participants[count].SetMeta(busyTag, true);
					count++;
				}
			}
		}

		// A lone participant gets faster cards: -6 becomes -9.
		if (participants.Count == 1)
			spd *= 1.5f;

		// x is the left bound where cards recycle, 0.55 board widths left of the board's position;
		// y is the baseline the cards rise above.
		x = BattleDR.current.activeBoard.GlobalPosition.X - BattleDR.current.activeBoard.boardSize.X * 0.55f;
		y = BattleDR.current.activeBoard.GlobalPosition.Y + BattleDR.current.activeBoard.boardSize.Y / 1.4f;
	}
	public override void _Process(double delta)
	{
		if (participants.Count == 0) return;

		for (int i = 0; i < participants.Count; i++)
		{
			if (bullets[i].delay > 0)
			{
				bullets[i].delay -= Main.deltaTime;
				continue;
			}

			bullets[i].time += Main.deltaTime;

			// The first pass after the delay spawns the card and plays the attack animation and
			// launch sound; later frames only move it.
			if (bullets[i].obj == null)
			{
				AddChild(bullets[i].obj = card.Instantiate<ClippyBullets>());
				bullets[i].obj.GlobalPosition = bullets[i].start;
				participants[i].anim.Play("Attack");
				Audio.PlaySound(launchSound);
			}
			else
			{
				// The target keeps moving left by spd, and its height is y minus an absolute value
				// times 90, so the card never drops below y.
				Vector2 pos = new(bullets[i].obj.GlobalPosition.X + spd * Main.deltaTime,
				y - Mathf.Abs(Common.SinOverVar(bullets[i].time, 2.5f, i) * 90));
			
				// Easing toward the target each frame smooths the motion instead of snapping.
				bullets[i].obj.GlobalPosition = bullets[i].obj.GlobalPosition.Lerp(pos, 0.1f * Main.deltaTime);

				// Past the left bound the same card is reused: it moves back to start, its timer
				// resets, the sound replays and its graze resets.
				if (bullets[i].obj.GlobalPosition.X < x)
				{
					bullets[i].obj.GlobalPosition = bullets[i].start;
					bullets[i].time = 0;
					Audio.PlaySound(launchSound);
					bullets[i].obj.ResetGraze();
				}
			}
		}
	}
	public override void _ExitTree()
	{
		// Clears the busy flag set on entry.
		for (int i = 0; i < participants.Count; i++)
			participants[i].RemoveMeta(busyTag);
	}
}
