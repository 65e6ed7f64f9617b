/*
 * Makes the enemy hop in random arcs around its starting position forever, throwing one pencil at
 * the soul partway through each hop. The coroutine is started once through busy. The slow, fast
 * and hard modes are fixed when it starts, from the active board's id, the latest act and the
 * enemy count.
 */
using System.Collections;
using System.Linq;
using Godot;

[GlobalClass] public partial class CoolPencellerAttack : SupportBulletBase
{
	[Export] private PackedScene bullet;
	[Export] private int[] slowDown;
	private const float jumpX = 15f;

	public override void Behavior()
	{
		// ??= keeps Behavior from starting a second coroutine while busy is set.
		busy ??= Coroutine.Start(Toss());
	}

	private IEnumerator Toss()
	{
		BattleDR.current.activeBoard.timer = 7.5f * 60f;

		var toss = false;
		// slow is true when the active board's id contains any entry from slowDown.
		var slow = (IsInstanceValid(BattleDR.current.activeBoard) && BattleDR.current.activeBoard.id?.Length > 0 && slowDown?.Any(x => BattleDR.current.activeBoard.id.Contains(x)) == true);
		var fast = !slow && entity.battleData.latestAct.Contains(Acts.IDs.CoolPencilReal);
		var hard = !slow && (entity.battleData.latestAct.Contains(Acts.IDs.CoolPencilChallenge) || BattleDR.current.enemies.Count == 1);
		while (true)
		{
			var start = entity.Position;
			// Each hop lands within 15 either side of startPos, not of the current position, so
			// the enemy never drifts away.
			var target = entity.battleData.startPos + new Vector2((float)GD.RandRange(-jumpX, jumpX), 0f);
			// Vector2.Up is negative y, so the control point lifts the arc 16–25 above the
			// midpoint.
			var mid = start.Lerp(target, 0.5f) + Vector2.Up * GD.RandRange(16, 25);
			entity.anim.Play((StringName)"Jump");
			var t = 0f;
			float length = hard ? GD.RandRange(20, 40) : GD.RandRange(30, 60);
			while (t <= length)
			{
				var ratio = t / length;
				entity.Position = Common.Beizier(start, mid, target, ratio);
				// The toss flag allows one pencil per hop, and none once the board timer has
				// dropped to 20 or below.
				if (BattleDR.current.activeBoard.timer > 20f && !toss && ratio > 0.5f)
				{
					toss = true;
					entity.anim.Play((StringName)"Toss");
					Audio.PlaySound((StringName)"snd_swing.wav", 1f, 1.1f);
					var pencil = (MoveAhead)BattleDR.NewBullet(bullet, entity.GlobalPosition + new Vector2(-13, -30f));
					pencil.LookAt(BattleDR.current.soul.GlobalPosition);
					pencil.RotationDegrees -= 90f;
					pencil.speed = pencil.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition);
					// A slow pencil keeps its unit direction as speed. Otherwise fast gives 2.3,
					// hard gives 1.5–2.2, and the rest get 1–1.5.
					if (!slow)
					{
						if (fast)
						{
							pencil.speed *= 2.3f;
						}
						else
						{
							if (hard)
							{
								pencil.speed *= (float)GD.RandRange(1.5, 2.2);
							}
							else
							{
								pencil.speed *= (float)GD.RandRange(1, 1.5);
							}
						}
					}
				}
				yield return null;
				t += Main.deltaTime;
			}
			toss = false;
			// When hard and alone, the enemy skips the rest pause and hops again at once.
			if (!slow && hard && BattleDR.current.enemies.Count <= 1)
			{
				continue;
			}
			entity.anim.Play((StringName)"Jump");
			t = 0f;
			// A slow board lengthens the pause from 10–30 to 30–50.
			length = GD.RandRange(10, 30) + (slow ? 20 : 0);
			while (t < length)
			{
				yield return null;
				t += Main.deltaTime;
			}
		}
	}
}
