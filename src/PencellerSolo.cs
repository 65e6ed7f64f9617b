using Godot;
using System;
using System.Collections;
using System.Collections.Generic;

public partial class PencellerSolo : Node
{
	[Export] private PackedScene bulletPrefab;
	[Export] private AudioStream appearSound, shootSound;

	public override void _EnterTree()
	{
		// One routine per Penceller already in battle plus one, each starting 60 later than the
		// previous.
		int routineCount = BattleDR.current.HowManyOf(Entity.IDs.Penceller) + 1;
		for (int i = 0; i < routineCount; i++)
			routines.Add(Coroutine.Start(Routine(i * 60, i), this));
		// Holds the board timer open while routines run; _Process zeroes it once all have
		// finished.
		BattleDR.current.activeBoard.timer = float.PositiveInfinity;
	}

	List<Coroutine> routines = new List<Coroutine>();
	public override void _Process(double delta)
	{
		// Walks backwards so RemoveAt does not skip the entry after a removed one.
		for (int i = routines.Count - 1; i >= 0; i--)
			if (routines[i].done)
				routines.RemoveAt(i);

		if (routines.Count == 0)
		{
			BattleDR.current.activeBoard.timer = 0f;
			ProcessMode = ProcessModeEnum.Disabled;
		}
	}

	IEnumerator Routine(float delay, int i)
	{
		yield return Coroutine.Wait(delay);

		MoveAhead bullet = bulletPrefab.Instantiate<MoveAhead>().With(x => x.index = 15 - i);

		Audio.PlaySound(appearSound);

		AddChild(bullet);

		// Offset starts equal to rand, so the first pass takes the shoot branch at once.
		float rand = Main.RandomRange(1, 3) * MathF.Tau / 4f, offset = rand, spd = 0.1f;
		// The routine lasts as long as the current bullet; shooting it down frees it.
		while (IsInstanceValid(bullet))
		{
			// shoot
			if (offset != rand)
			{
				// aim at the soul
				Node2D soul = BattleDR.current.soul;

				// angle offset is based on the position of the soul (narrower gaps should be more to the center)
				float snap = Mathf.Snapped(bullet.GlobalPosition.AngleToPoint(soul.GlobalPosition), rand);
				offset = Mathf.LerpAngle(offset, snap % MathF.Tau, Main.deltaTime / 60f * spd);
				// Turning speeds up by 1 a second the longer the bullet aims, and drops back to 0.1
				// after each shot.
				spd += Main.deltaTime / 60f;
				bullet.angle = offset;
			}
			else
			{
				rand = Main.RandomRange(2, 5) * MathF.Tau / 6f;

				Audio.PlaySound(shootSound);

				MoveAhead shot = bullet.Duplicate() as MoveAhead;
				bullet.AddSibling(shot);
				shot.Fade(rand);
				shot.index = 15 - i;

				// create a new instance
				bullet = bulletPrefab.Instantiate<MoveAhead>().With(x =>
				{
					x.index = bullet.index++;
					x.angle = offset; // reset offset to align with the soul
					x.scale = Vector2.One;
					x.metaSpd *= 1.1f;
					x.speed *= 1.2f;
				});
				AddChild(bullet);
				spd = 0.1f;
			}

			yield return null;
		}
	}
}
