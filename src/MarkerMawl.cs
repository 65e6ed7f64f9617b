/*
 * Runs one scripted attack for the board's calling entity. It waits, runs from start to jumpPoint,
 * then leaps along a curve toward a point near the soul. If the player is hurt by the entity's own
 * hitbox mid-leap, it switches to a bite coroutine that pins the soul in place. _Process steps
 * through the byte state with cd as the shared counter and does nothing while action is set. Both
 * endings zero the board timer and disable processing, and _ExitTree restores the z-index and
 * collision changed during the attack.
 */
using Godot;
using System.Collections;

public partial class MarkerMawl : Node2D
{
	#region Vars

	private readonly Vector2 soulSnap = new(-27f, -10f);

	[Export] private Node2D start, jumpPoint;
	[Export] private AudioStream jumpSound, runSound;

	private IBullet hitbox;
	private Vector2 mid, target;
	private Entity entity;
	private float cd, time;
	private byte state;

	private Coroutine action;
	private int zindex;
	private SignalAwaiter waitForHurt;

	#endregion

	public override void _Ready()
	{
		entity = BattleDR.current.activeBoard.caller.entity;
		entity.Modulate = Main.colorWhite;
		entity.GlobalPosition = start.GlobalPosition;
		entity.anim.Play("Charge");
		zindex = entity.ZIndex;
		// The original z-index is kept so _ExitTree can put it back.
		entity.ZIndex = 3150;
		hitbox = entity.GetNode<IBullet>("Behavior/Bullet");
	}

	public override void _Process(double delta)
	{
		if (action != null) return;

		// The board timer is reset to 300 on every active frame, and only state 3 or Hurt sets it
		// to 0.
		BattleDR.current.activeBoard.timer = 300f;
		switch (state)
		{
			case 0:
				if (cd < 50f) { cd += Main.deltaTime; break; }
				state = 1;
				entity.anim.Play("Walk");
				Audio.PlaySound(runSound, 1f, 1.2f);
				cd = 0f;
				break;
			case 1:
				if (cd < 60f)
				{
					cd += Main.deltaTime;
					entity.GlobalPosition = start.GlobalPosition
						.Lerp(jumpPoint.GlobalPosition, Mathf.SmoothStep(0f, 1f, cd / 60f));
					break;
				}
				entity.anim.Play("Jump");
				entity.extras[1].GetChild<CollisionShape2D>(0).Disabled = false;
				// The target X is the soul's board-local X plus a random -20..30, clamped to ±40,
				// with a fixed local Y of 27. For example, local X 35 plus 20 gives 55, which
				// clamps to 40.
				target = BattleDR.current.activeBoard.ToGlobal(new Vector2(Mathf.Clamp(
					BattleDR.current.activeBoard.ToLocal(BattleDR.current.soul.GlobalPosition).X + GD.RandRange(-20, 30), -40f, 40f),
					27f));
				// The middle point passed to Common.Beizier lies halfway between jumpPoint and
				// target, raised 130 units.
				mid = jumpPoint.GlobalPosition.Lerp(target, 0.5f) + Vector2.Up * 130f;
				// The hurt awaiter is armed before the leap starts, so a hit during the jump
				// completes it.
				WaitSignal();
				Audio.PlaySound(jumpSound);
				cd = 0f;
				// The leap length is random, in the same units cd counts.
				time = GD.RandRange(60, 90);
				state = 2;
				break;
			case 2:
				if (cd < time)
				{
					cd += Main.deltaTime;
					entity.GlobalPosition = Common.Beizier(jumpPoint.GlobalPosition, mid, target, cd / time);
					if (waitForHurt.IsCompleted)
					{
						if (BattleDR.current.lastHurt == hitbox)
						{
							action = Coroutine.Start(Hurt());
							break;
						}
						// The hurt came from another bullet, so the awaiter is re-armed for the
						// next hurt.
						WaitSignal();
					}
				}
				else
				{
					state = 3;
					cd = 0f;
					entity.anim.Play("Idle");
				}
				break;
			case 3:
				if (cd < 40f) { cd += Main.deltaTime; break; }
				BattleDR.current.activeBoard.timer = 0f;
				ProcessMode = ProcessModeEnum.Disabled;
				break;
			default:
				break;
		}
	}

	private void WaitSignal()
	{
		waitForHurt = ToSignal(BattleDR.current, BattleDR.SignalName.PlayerHurtSignal);
	}

	private IEnumerator Hurt()
	{
		var extra = (Node2D)entity.extras[1];
		extra.Position = Vector2.Left * 10f;
		// Allowed X runs from board centre minus 0.3 of its width to plus 0.35.
		var arenaPos = new[] { BattleDR.current.activeBoard.GlobalPosition.X - BattleDR.current.activeBoard.boardSize.X * 0.3f, BattleDR.current.activeBoard.GlobalPosition.X + BattleDR.current.activeBoard.boardSize.X * 0.35f };
		entity.GlobalPosition = new(Mathf.Clamp(entity.GlobalPosition.X, arenaPos[0], arenaPos[1]), BattleDR.current.activeBoard.ToGlobal(new Vector2(0f, 27f)).Y);
		entity.anim.Play("Bite");
		yield return null;

		// There are two bite cycles. Each sets i-frames, then holds the soul at the entity plus
		// soulSnap until the next hurt signal.
		for (int i = 0; i < 2; i++)
		{
			BattleDR.current.iFrames = 20f;
			waitForHurt = ToSignal(BattleDR.current, BattleDR.SignalName.PlayerHurtSignal);
			yield return null;
			while (!waitForHurt.IsCompleted)
			{
				BattleDR.current.soul.GlobalPosition = entity.GlobalPosition + soulSnap;
				yield return null;
			}
			if (Party.AlivePartyAmount() == 0) yield break;
		}
		yield return null;

		extra.Position = Vector2.Zero;
		BattleDR.current.activeBoard.timer = 0f;
		ProcessMode = ProcessModeEnum.Disabled;
	}

	public override void _ExitTree()
	{
		// This re-disables the collision shape enabled at the jump.
		entity.extras[1].GetChild<CollisionShape2D>(0).Disabled = true;
		entity.ZIndex = zindex;
		((IBullet)entity.extras[0]).grazed = false;
	}
}
