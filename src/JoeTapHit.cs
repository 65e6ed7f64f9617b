/*
 * Tracks a tap's health as SoulBullet hits land, spins it by a lagging display value, and once
 * drained closes it and notifies JoeTaps.
 */
using Godot;

public partial class JoeTapHit : Area2D
{
	public JoeTaps parent;
	public bool closed;
	private const float spin = 1125;

	private float hp = 100;
	private float visualHP = 100;

	public override void _EnterTree()
	{
		AreaEntered += Hit;
	}

	public override void _Process(double delta)
	{
		// As visualHP drains toward hp, the spin unwinds from 1125 degrees toward zero.
		GlobalRotationDegrees = Mathf.Lerp(0, spin, visualHP / 100);

		// update visual bar cause it's cool
		if (visualHP > 0 && visualHP > hp)
		{
			visualHP -= Main.deltaTime;
		}
		else if (hp <= 0)
		{
			GlobalRotationDegrees = 45;
			Audio.PlaySound(parent.shakeSound);
			closed = true;
			Modulate = Main.colorDark;
			CameraController.Shake(5, 1);
			parent.TapClosedFunc();
			ProcessMode = ProcessModeEnum.Disabled;
		}
	}

	private void Hit(Node other)
	{
		if (other.GetParent() is SoulBullet bullet)
		{
			Audio.PlaySound(SoulBullet.impact);
			hp -= GD.RandRange(10, 20);
			bullet.QueueFree();
		}
	}
}
