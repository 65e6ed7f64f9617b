/*
 * Redirects water-tagged objects entering this area: their parent mover is moved here, gains 300
 * lifetime and travels along this area's facing at its old speed times the multiplier.
 */
using Godot;

public partial class WaterRedirect : Area2D
{
	[Export] private float multiplier = 1f;
	[Export] private bool allowSwitch;

	public override void _Ready()
	{
		AreaEntered += Hit;
	}

	private new void Hit(Node other)
	{
		if(other.HasMeta(Enemy.waterTag))
		{
			MoveAhead ma = other.GetParent<MoveAhead>();
			ma.lifeTime += 300f;
			ma.ZIndex = 1;
			ma.GlobalPosition = GlobalPosition;
			ma.speed = Vector2.Right.Rotated(Mathf.DegToRad(GlobalRotationDegrees)) * ma.speed.Length() * multiplier;
			if(allowSwitch)
				Player.instance.allowSwitchWithBullet = true;
		}
	}

	private void Rotate()
	{
		GlobalRotationDegrees += 90f;
	}
}
