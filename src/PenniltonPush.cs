/*
 * Slides the exported Blank along X within 0–180: each shot adds speed and flashes it white, then
 * speed decays toward -1 and the tint eases back to yellow.
 */
using Godot;
using Godot.Collections;

public partial class PenniltonPush : Node2D
{
	[Export] Blank one;
	float speed = 0;
	float cd = 0;
	const float max = 180;

	public override void _EnterTree()
	{
		one.OnShot += Push;
	}

	public override void _Process(double delta)
	{
		if (cd > 0) { cd -= Main.deltaTime; }
		if (speed > -1)
		{
			speed -= Main.deltaTime * 0.05f;
		}
		one.Position = new(Mathf.Clamp(one.Position.X + speed, 0, max), 0);
		one.Modulate = one.Modulate.Lerp(Main.colorYellow, Main.deltaTime * 0.05f);
	}

	public void Push(Node hitBy, Node thisBullet)
	{
		if (speed < 1)
		{
			one.Modulate = Main.colorWhite;
			// A hit while the 5-unit cooldown is still running pushes less, adding 0.75 instead of
			// 1.
			speed += cd <= 0 ? 1 : 0.75f;
			cd = 5;
		}
	}

	public override void _ExitTree()
	{
		one.OnShot -= Push;
	}
}
