/*
 * Rolls a coin bullet leftward with slowly rising speed while the caller's entity rides above it,
 * and soul shots slow it, crack its sprite and scatter shards. Breaking the coin starts a
 * coroutine that throws a dead sprite in an arc before calling Finish, and passing X -140 calls
 * Finish directly. Finish zeroes the board timer, which _Process otherwise pins at 9999, and
 * disables processing.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

public partial class PenniltonRoll : Node2D
{
	[Export] Texture2D[] coinStates;
	[Export] Texture2D penniltonDead;
	[Export] IBullet coinBullet;
	[Export] Sprite2D coinSprite;
	[Export] PackedScene shards;
	[Export] AudioStream coinBreak;

	Entity entity;
	readonly Vector2 pennyOffset = new(0, -32);
	float spd = 0;
	float spdIframes = 0;
	float shardCD = 0;

	Coroutine end;

	public override void _Ready()
	{
		entity = BattleDR.current.activeBoard.caller.entity;

		coinBullet.OnDestroy += CoinBreak;
		coinBullet.OnShot += CoinHit;

		entity.Modulate = Main.colorWhite;
		entity.anim.Play("Run");
	}

	public override void _Process(double delta)
	{
		BattleDR.current.activeBoard.timer = 9999;
		// Once the break coroutine has started, the coin stops moving.
		if (end != null) { return; }

		if (spd < 1) { spd += Main.deltaTime * 0.02f; }
		if (spdIframes > 0) { spdIframes -= Main.deltaTime; }

		if (shardCD > 0) { shardCD -= Main.deltaTime; }

		float initPos = coinBullet.GlobalPosition.X;
		coinBullet.GlobalPosition += Vector2.Left * spd * Main.deltaTime;

		// Rotation follows the distance travelled at 2 degrees per unit, so the spin matches the
		// roll.
		coinBullet.RotationDegrees -= Mathf.Abs(initPos - coinBullet.GlobalPosition.X) * 2;

		entity.GlobalPosition = coinBullet.GlobalPosition + pennyOffset;
		if (coinBullet.Position.X < -140) { Finish(); }
	}

	public override void _ExitTree()
	{
	}

	void CoinBreak(Node coin)
	{
		end = Coroutine.Start(End());
	}

	IEnumerator End()
	{
		Sprite2D penny = new()
		{
			Texture = penniltonDead,
			ZIndex = 4096,
		};
		GetParent().AddChild(penny);
		CameraController.Shake(40, 2);
		Audio.PlaySound(coinBreak);

		Vector2 startPos = penny.GetParent<Node2D>().ToLocal(entity.GlobalPosition);
		Vector2 endPos = new(200, startPos.Y);
		Vector2 midPos = startPos.Lerp(endPos, 0.5f) + Vector2.Up * 50;

		entity.GlobalPosition = Vector2.One * 9999;

		for (float p = 0, pMax = 60; p < pMax; p += Main.deltaTime)
		{
			penny.Position = Common.Beizier(startPos, midPos, endPos, p / pMax);
			penny.RotationDegrees += Main.deltaTime * 10;
			yield return null;
		}

		Finish();
	}

	void Finish()
	{
		BattleDR.current.activeBoard.timer = 0;
		ProcessMode = ProcessModeEnum.Disabled;
	}

	void CoinHit(Node hit, Node other)
	{
		if (hit is SoulBullet)
		{
			if (coinBullet.Position.X > 130) { spdIframes += 40; }
			else
			{
				// Slowdown grows with accumulated iframes, so at spdIframes 75 it removes 0.5,
				// capped at 0.75, while hits past X 130 only add iframes.
				spd -= Mathf.Min(spdIframes / 150, 0.75f);
				spd = Mathf.Max(-1, spd);
				spdIframes += 25;
			}

			// HP 20–29 maps to index 0, 10–19 to index 1 and 0–9 to index 2.
			coinSprite.Texture = coinStates[2 - Mathf.FloorToInt(coinBullet.HP / 10)];

			if (shardCD <= 0)
			{
				for (int i = 0, max = GD.RandRange(1, 2); i < max; i++)
				{
					CallDeferred(MethodName.CreateShard);
				}
				shardCD = 30;
			}
		}
	}

	/// <summary>
	/// Launch speed scales with the coin's X divided by 150, clamped to 0.5–1, so shards fly slower
	/// as the coin nears the left.
	/// </summary>
	void CreateShard()
	{
		((BasicGravity)BattleDR.NewBullet(shards, coinBullet.GlobalPosition + Vector2.Left.Rotated(Mathf.DegToRad((float)GD.RandRange(-15, 15))) *
			GD.RandRange(0, 25))).direction = Vector2.Left.Rotated(Mathf.DegToRad(GD.RandRange(20, 87))) *
				3.5f * Mathf.Clamp(coinBullet.Position.X / 150, 0.5f, 1);
	}
}
