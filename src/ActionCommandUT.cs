/*
 * Shows a shrinking sprite countdown: each frame, timer drops by Main.deltaTime times rate and the
 * sprite scales from 2 toward 0. At zero it reports a missed attack for linked and frees itself.
 * Dissolve separately grows and fades the sprite.
 */
using Godot;
using System.Collections;

public partial class ActionCommandUT : Node
{
	public float timer = maxTime;
	const float maxSize = 2f;
	public Sprite2D sprite;

	public Battlers linked;
	public const float maxTime = 200f;
	public float rate;
	float startTime;

	public override void _EnterTree()
	{
		startTime = timer;
		sprite.SelfModulate = Main.colorWhite;
		sprite.Scale = Vector2.One * maxSize;
		sprite.Visible = true;
	}

	public override void _Process(double delta)
	{
		if (timer > 0)
		{
			timer -= Main.deltaTime * rate;
			// With half of startTime remaining, Lerp(2, 0, 0.5) gives scale 1.
			sprite.Scale = Vector2.One * (Mathf.Lerp(maxSize, 0, 1 - (timer / startTime)));
		}
		else
		{
			BattleUT.current.MissAttack(linked);
			sprite.Visible = false;
			QueueFree();
		}
	}

	public IEnumerator Dissolve()
	{
		Vector2 startScale = sprite.Scale;
		Vector2 targetScale = startScale * 1.5f;
		float startAlpha = 1;
		float alpha = 0;

		float time = 0;

		while (time < 1)
		{
			time += Main.deltaTime * 10f;

			sprite.Scale = startScale.Lerp(targetScale, time);
			alpha = startAlpha * (1 - time);
			sprite.Modulate = Colors.White * alpha;

			yield return null;
		}
	}
}
