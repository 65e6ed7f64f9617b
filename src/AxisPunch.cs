/*
 * Runs a repeating four-state hand-slam attack, with `state` selecting the phase and `cd` as a
 * shared timer that each transition resets to 0. The hand follows the soul horizontally, rises and
 * flashes, drops with its collider enabled, then waits before starting again. `phaseStart` holds
 * the lerp origin for the rise and the drop. When the first enemy is at or below half HP or has
 * spare of at least 50, every phase runs faster and smoke puffs are spawned during the drop.
 */
using Godot;

public partial class AxisPunch : Node2D
{
	[Export()] private Node2D hand;
	[Export()] private float time = 60;
	[Export()] private Node2D impactFX;
	[Export()] private Node2D smoke;
	[Export()] private Sprite2D handSpr;
	[Export()] private Texture2D[] anim;
	[Export()] private CollisionShape2D collider;
	private int state = 0;
	private float cd;
	private float smokeCD;
	private float multi = 1;
	private Vector2 phaseStart;
	/// <summary>
	/// Local Y height the hand hovers at while it tracks the soul.
	/// </summary>
	private const float y = -60;
	private const float ty = 25;
	private bool canSmoke = false;

	public override void _EnterTree()
	{
		if (BattleDR.current.enemies[0].HPPercent() <= 0.5f || BattleDR.current.enemies[0].spare >= 50)
		{
			// Shortens every phase; the default of 60 becomes 40.
			time /= 1.5f;
			canSmoke = true;
		}
	}

	public override void _Process(double delta)
	{
		switch (state)
		{
			case 0:
				{
					if (cd < time / 2)
					{
						cd += Main.deltaTime;
						// Lerping by a small per-frame fraction eases the hand toward the soul's X
						// instead of snapping to it.
						hand.Position = hand.Position.Lerp(new Vector2(ToLocal(BattleDR.current.soul.GlobalPosition).X, y), Main.deltaTime * 0.15f);
						return;
					}
					(hand as Blank).grazed = false;
					phaseStart = hand.GlobalPosition;
					state = 1;
					cd = 0;
					handSpr.Texture = anim[1];
					Audio.PlaySound("snd_boost.wav");
					break;
				}
			case 1:
				{
					cd += Main.deltaTime;
					if (cd < time / 2)
					{
						// Rise target is 60 units above where tracking stopped.
						hand.GlobalPosition = phaseStart.Lerp(phaseStart + Vector2.Up * 60, cd / time / 2);
						return;
					}
					else if (cd < time)
						hand.Modulate = Common.SinOverTime(2.5f, 0) > 0 ? Main.colorDark : Main.colorWhite;
					else
					{
						state = 2;
						hand.Modulate = Main.colorWhite;
						phaseStart = hand.GlobalPosition;
						cd = 0;

						// Deferred because collision state should not change in the middle of
						// physics processing; the hand can hurt only from here until state 3 ends.
						collider.SetDeferred("disabled", false);
					}
					break;
				}
			case 2:
				{
					cd += Main.deltaTime;
					if (cd < time / 2.2f)
					{
						// The target reuses the hand's current X, so the lerp only moves it down
						// to 15 units above the board's bottom edge.
						hand.GlobalPosition = phaseStart.Lerp(new Vector2(hand.GlobalPosition.X, GlobalPosition.Y + BattleDR.current.activeBoard.boardSize.Y / 2 - 15), cd / (time / 2.2f));
						if (canSmoke)
						{
							if (smokeCD <= 0)
							{
								smokeCD = 5;
								SpawnSmoke(multi);
								// Each puff is 0.1 faster than the last; `multi` resets to 1 at
								// impact.
								multi += 0.1f;
							}
							else
								smokeCD -= Main.deltaTime;
						}
					}
					else
					{
						smokeCD = 0;
						state = 3;
						cd = 0;

						CameraController.Shake(15, 1);
						Audio.PlaySound("snd_impact_ch1.wav");

						Node2D fx = (Node2D)impactFX.Duplicate();
						AddChild(fx);
						fx.Position = new Vector2(hand.Position.X, BattleDR.current.activeBoard.boardSize.Y / 2 - 4);
						fx.ProcessMode = ProcessModeEnum.Inherit;

						if(canSmoke) SpawnSmoke(multi);
						multi = 1;
					}
					break;
				}
			case 3:
				{
					cd += Main.deltaTime;
					if (cd >= time / 2)
					{
						cd = 0;
						state = 0;
						handSpr.Texture = anim[0];

						collider.SetDeferred("disabled", true);
					}
					break;
				}

			default: break;
		}
	}

	private void SpawnSmoke(float speedMult = 1)
	{
		MoveAhead move = (MoveAhead)BattleDR.NewBullet(smoke, hand.GlobalPosition, this);
		// Drifts horizontally toward the soul's side at 0.25 times the multiplier, plus a slight
		// upward motion.
		move.speed = new Vector2((move.GlobalPosition.X < BattleDR.current.soul.GlobalPosition.X ? 0.25f : -0.25f) * speedMult, -0.15f);
	}
}
