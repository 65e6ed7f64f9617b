/*
 * Runs a repeating boss attack: the first enemy's entity leaps toward the soul's X position,
 * charges while flashing, slams down onto the board's bottom edge and throws out debris bullets.
 * _EnterTree reparents the entity under this node and picks normal or hard timing, and _ExitTree
 * hands it back to the battle. _Process steps a three-state loop (jump, charge, slam) using cd as
 * a timer, and each frame it adds gravity to the debris bullets it tracks.
 */
using Godot;
using System.Collections.Generic;

public partial class BearingJump : Node2D
{
	[Export] Node2D bullet;
	[Export] PackedScene smoke;

	[Export] AudioStream jump, charge, impact;

	/// <summary>
	/// cd counts up in Main.deltaTime steps, so these values use the same units: waitDelay is how
	/// long the charge lasts, fallTime is how long the slam takes.
	/// </summary>
	[Export] float waitDelay = 30f, fallTime = 15f, bulletSpeedMod = 0.65f;

	StringName jumpAnim = "Fall", punchAnim = "Land", chargeAnim = "Charge";
	Color glow = new Color(2.5f, 2.5f, 2.5f);

	Entity entity;
	Vector2 startPos, boardPos;

	int state = 0;
	float cd = 0, wait = 0;

	bool landed = false, hard = false;
	/// <summary>
	/// pos holds the path points for the current state; null tells state 0 to build a new jump arc.
	/// </summary>
	Vector2[] pos = null, debrisSpeeds = {
		new Vector2(0.7f, 1.7f),
		new Vector2(-0.7f, 1.7f),
		new Vector2(0.7f, -0.7f),
		new Vector2(-0.7f, -0.7f),
		new Vector2(-0.7f, 0),
		new Vector2(0.7f, 0)
	};
	List<MoveAhead> bullets = new();
	Vector2 grav = new Vector2(0, -0.02f);

	// setup
	public override void _EnterTree()
	{
		entity = BattleDR.current.enemies[0].entity;
		entity.Modulate = Main.colorWhite;
		startPos = entity.GlobalPosition;
		entity.doTrail = true;
		boardPos = BattleDR.current.activeBoard.GlobalPosition;
		entity.Reparent(this, true);
		entity.CollisionLayer = 1 << 2;
		// Hard mode begins at half progress; with the defaults, wait is 30 instead of 45 and
		// waitDelay drops from 30 to 22.5 before rounding.
		hard = BattleDR.current.activeBoard.caller.GetProgress() >= 0.5f;
		if (hard)
		{
			wait = fallTime * 2;
			waitDelay = Mathf.RoundToInt(waitDelay * 0.75f);
		}
		else
		{
			wait = fallTime * 3;
		}
	}

	public override void _ExitTree()
	{
		entity.doTrail = false;
		entity.Modulate = Main.colorWhite;
		entity.Reparent(BattleDR.current, true);
		entity.shake = 0f;
		entity.CollisionLayer = 1 << 0;
	}

	public override void _Process(double delta)
	{
		// move da bullets
		for (int i = bullets.Count - 1; i >= 0; i--)
		{
			if (!IsInstanceValid(bullets[i]))
			{
				bullets.RemoveAt(i);
				continue;
			}
			bullets[i].speed += grav * Main.deltaTime;
		}
		switch (state)
		{
			case 0:
				if (pos == null)
				{
					pos = new Vector2[] {
						entity.GlobalPosition,
						new Vector2(BattleDR.current.soul.GlobalPosition.X, boardPos.Y - 55),
						Vector2.Zero
					};
					// The control point sits halfway between start and target on X and 80 units
					// above the board centre, which makes the jump arc.
					pos[2] = new Vector2(Mathf.Lerp(pos[0].X, pos[1].X, 0.5f), boardPos.Y - 80);
					Audio.PlaySound(jump);
					entity.anim.Play(jumpAnim);
				}
				if (cd < 40)
				{
					cd += Main.deltaTime;
					// Follows a 40-unit quadratic curve from the start point to the target.
					entity.GlobalPosition = Common.Beizier(pos[0], pos[2], pos[1], cd / 40f);
				}
				else
				{
					state = 1;
					cd = 0;
					// The slam keeps the jump's X and ends at the board's bottom edge, which is
					// the centre plus half the height.
					pos = new Vector2[] {
						entity.GlobalPosition,
						new Vector2(pos[1].X, boardPos.Y + BattleDR.current.activeBoard.boardSize.Y / 2f)
					};
					entity.Shake(waitDelay, 1f);
					entity.anim.Play(chargeAnim);
					Audio.PlaySound(charge);
				}
				break;
			case 1:
				if (cd < waitDelay)
				{
					cd += Main.deltaTime;
					entity.Modulate = Common.SinOverTime(1.25f) > 0 ? Main.colorWhite : glow;
				}
				else
				{
					entity.Modulate = Main.colorWhite;
					state = 2;
					cd = 0;
					entity.anim.Play(punchAnim);
				}
				break;
			case 2:
				cd += Main.deltaTime;
				if (cd <= fallTime)
				{
					entity.GlobalPosition = pos[0].Lerp(pos[1], cd / fallTime);
				}
				else if (cd < wait)
				{
					// The landed flag makes the impact run once per slam; it is cleared when the
					// cycle restarts.
					if (!landed)
					{
						entity.GlobalPosition = pos[1];
						Audio.PlaySound(impact);
						CameraController.Shake(15, 2);
						entity.Shake(10, 2);
						landed = true;
						// Debris spawns only while the board timer is above 10.
						if (BattleDR.current.activeBoard.timer > 10)
						{
							// Hard mode uses all six debrisSpeeds directions, normal mode only the first
							// four.
							for (int i = 0; i < (hard ? 6 : 4); i++)
							{
								var bul = BattleDR.NewBullet(bullet, entity.GlobalPosition + Vector2.Up * 32, this, false) as MoveAhead;
								bul.speed = debrisSpeeds[i] * bulletSpeedMod;
								bullets.Add(bul);
								bul.RotationDegrees = Main.RandomRange(0, 360);
								if (debrisSpeeds[i].X > 0)
								{
									// Pieces moving right spin the opposite way.
									bul.rotation *= -1f;
								}
							}
						}
						if (hard)
						{
							for (int i = 0; i < 3; i++)
							{
								for (int j = 0; j < 2; j++)
								{
									var bul = BattleDR.NewBullet(bullet, entity.GlobalPosition + Vector2.Up * 5, this, false) as MoveAhead;
									// Gives three pairs with speeds 0.25, 0.5 and 0.75 and scales
									// 0.5, 1 and 1.5; these pairs are not tracked, so gravity does
									// not act on them.
									bul.speed = Vector2.Right * (j == 0 ? -1f : 1f) * ((i + 1) * 0.25f) + Vector2.Up * 0.1f;
									bul.Scale *= (i + 1) * 0.5f;
								}
							}
						}
					}
				}
				else
				{
					// After a pause of wait minus fallTime, the attack restarts from the entity's
					// current position.
					landed = false;
					cd = 0;
					state = 0;
					pos = null;
				}
				break;
		}
	}
}
