/*
 * Runs an enemy entity through a per-frame state machine: it jumps onto the board and shrinks,
 * then loops through walking toward the soul, charging, striking with an uppercut, kick or jump,
 * and dropping back to the ground line. Start is deferred from _Ready and takes the board caller's
 * entity, with its collider and bullet from extras. The cd counter and time limit, plus the
 * start/target pair, are shared by every phase and reset on each transition. _ExitTree undoes the
 * changes Start and the moves made to the entity.
 */
using Godot;

public partial class PolygonFight : Node
{
	[Export] AudioStream jumpSound, chargeSound, attackSound;

	readonly StringName uchargeanim = "ChargeUpper";
	readonly StringName kchargeanim = "ChargeKick";
	readonly StringName kickanim = "Kick";
	readonly StringName uppercutanim = "Uppercut";
	readonly StringName walkanim = "Walk";
	readonly StringName jumpanim = "Jump";
	readonly StringName chargejumpanim = "ChargeJump";

	readonly Vector2 size = Vector2.One * 0.4f;

	enum Moves { Uppercut, Kick, Jump }
	Moves nextMove;
	Entity entity;
	/// <summary>
	/// State values are 0 for the jump arc, 1 for walking, 2 for charging, 3 for the strike and 4
	/// for falling back.
	/// </summary>
	int state, originalZ;
	float ground, halfWidth;
	float cd, time;
	bool faceLeft, jumpedOnce;
	Vector2 target, start;
	const float moveSpd = 1;
	/// <summary>
	/// Doubles as the attack duration and as the vertical distance that separates an uppercut from
	/// a kick in state 1.
	/// </summary>
	const float moveTime = 20;
	CollisionShape2D collider;
	IBullet bullet;

	public override void _Ready()
	{
		CallDeferred(MethodName.Start);
	}
	void Start()
	{
		entity = BattleDR.current.activeBoard.caller.entity;
		collider = (CollisionShape2D)entity.extras[0];
		bullet = (IBullet)entity.extras[1];
		collider.SetDeferred(CollisionShape2D.PropertyName.Disabled, false);
		entity.Modulate = Main.colorWhite;
		originalZ = entity.ZIndex;
		entity.ZIndex = 4096;
		Audio.PlaySound(jumpSound);
		// The ground line is 4 units above the board's bottom edge, measured from the board
		// centre.
		ground = BattleDR.current.activeBoard.boardSize.Y / 2 - 4;
		halfWidth = BattleDR.current.activeBoard.boardSize.X / 2;
		time = 50;
		start = entity.GlobalPosition;
		target = BattleDR.current.activeBoard.GlobalPosition + new Vector2(halfWidth / 2, ground);
	}
	void DoCharge()
	{
		entity.UpdateOutlineColor(Common.SinOverTime(0.1f) > 0 ? Main.colorClear : Main.colorWhite);
		entity.shake = 2;
		entity.shakeIntensity = 1;
	}
	void ResetColor()
	{
		entity.UpdateOutlineColor(Main.colorClear);
	}
	void SetTime()
	{
		// The integer overload gives 30 to 50 inclusive, which becomes the next charge length in
		// state 2.
		time = GD.RandRange(30, 50);
	}
	public override void _Process(double delta)
	{
		switch (state)
		{
			case 0:
				entity.anim.Play(jumpanim);
				if (cd < time)
				{
					cd += Main.deltaTime;
					// The first entry arc is 100 high and later jumps are 60, driven by cd/time
					// progress from 0 to 1.
					entity.GlobalPosition = Common.Beizier(start, jumpedOnce ? 60 : 100, target, cd / time);

					if (!jumpedOnce)
						entity.Scale = Vector2.One.Lerp(size, cd / time);
				}
				else
				{
					jumpedOnce = true;
					// Only Jump is kept from this roll, because state 1 overwrites nextMove based
					// on where the soul is.
					nextMove = (Moves)GD.RandRange(0, 2);
					cd = 0;
					SetTime();
					if (nextMove == Moves.Jump)
					{
						entity.anim.Play(chargejumpanim);
						Audio.PlaySound(chargeSound);
						state = 2;
					}
					else
					{
						state = 1;
					}
				}
				break;
			case 1:
				faceLeft = BattleDR.current.soul.GlobalPosition.X < entity.GlobalPosition.X;
				entity.FlipSprite(!faceLeft);

				entity.anim.Play(walkanim);
				if (Mathf.Abs(BattleDR.current.soul.GlobalPosition.X - entity.GlobalPosition.X) < 35)
				{
					bullet.grazed = false;
					// For example, a soul 25 units above the entity gives an uppercut with a
					// 5-shorter charge, while one 10 units away gives a kick.
					if (Mathf.Abs(BattleDR.current.soul.GlobalPosition.Y - entity.GlobalPosition.Y) > moveTime)
					{
						nextMove = Moves.Uppercut;
						time -= 5;
					}
					else
					{
						nextMove = Moves.Kick;
					}
					Audio.PlaySound(chargeSound);
					entity.anim.Play(nextMove == Moves.Uppercut ? uchargeanim : kchargeanim);
					state = 2;
				}
				else
				if (BattleDR.current.soul.GlobalPosition.X < entity.GlobalPosition.X)
				{
					entity.GlobalPosition += Vector2.Left * Main.deltaTime * moveSpd;
				}
				else
				{
					entity.GlobalPosition += Vector2.Right * Main.deltaTime * moveSpd;
				}
				// Walking always snaps Y back onto the ground line.
				entity.GlobalPosition = new Vector2(entity.GlobalPosition.X, BattleDR.current.activeBoard.GlobalPosition.Y + ground);
				break;
			case 2:
				DoCharge();
				if (cd < time)
				{
					cd += Main.deltaTime;
				}
				else
				{
					cd = 0;
					if (nextMove == Moves.Jump)
					{
						state = 0;
						start = entity.GlobalPosition;
						// The jump lands at the soul's X as it was when the charge ended.
						target = new Vector2(BattleDR.current.soul.GlobalPosition.X, BattleDR.current.activeBoard.GlobalPosition.Y + ground);
						Audio.PlaySound(jumpSound);
					}
					else
					{
						state = 3;
						Audio.PlaySound(attackSound);
						start = entity.GlobalPosition;
						// The uppercut lasts 20 and the kick lasts 30.
						time = moveTime;
						if (nextMove == Moves.Uppercut)
						{
							entity.anim.Play(uppercutanim);
							target = entity.GlobalPosition + new Vector2(faceLeft ? -15 : 15, -30);
						}
						else
						{
							time += 10;
							entity.anim.Play(kickanim);
							target = entity.GlobalPosition + new Vector2(faceLeft ? -50 : 50, 0);
						}
					}
				}
				break;
			case 3:
				if (cd < time)
				{
					cd += Main.deltaTime;
					float smooth = Mathf.SmoothStep(0, 1, cd / time);
					if (nextMove == Moves.Uppercut)
						entity.GlobalPosition = start.Lerp(target, smooth);
					else
						entity.GlobalPosition = Common.Beizier(start, 35, target, cd / time);
				}
				else
				{
					start = entity.GlobalPosition;
					// 9999 exceeds time, so a kick skips the fall in state 4 because its arc
					// already ends on the ground, while an uppercut falls its 30 units over 20.
					cd = nextMove == Moves.Uppercut ? 0 : 9999;
					state = 4;
					target = new Vector2(start.X, BattleDR.current.activeBoard.GlobalPosition.Y + ground);
					entity.anim.Play(chargejumpanim);
				}
				break;
			case 4:
				if (cd < time)
				{
					cd += Main.deltaTime;
					entity.GlobalPosition = start.Lerp(target, cd / time);
				}
				else
				{
					cd = 0;
					SetTime();
					state = 1;
				}
				break;
		}
	}
	public override void _ExitTree()
	{
		entity.FlipSprite(false);
		entity.Scale = Vector2.One;
		entity.anim.Play("Idle");
		entity.ZIndex = originalZ;
		entity.GlobalPosition = entity.battleData.startPos;
		// Disabling is deferred because the collider takes part in physics.
		collider.SetDeferred(CollisionShape2D.PropertyName.Disabled, true);
		ResetColor();
	}
}
