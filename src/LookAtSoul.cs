/*
 * Every frame, rotates this node toward a soul, adds a fixed offset, and can lock another node's
 * world angle.
 */
using Godot;

public partial class LookAtSoul : Node2D
{
	[Export] private float fix;
	[Export] private float angleFixed;
	[Export] private Node2D keepAngle;
	
	private Node2D target;

	public override void _Process(double delta)
	{
		// The target is chosen once and then cached: the battle soul if a battle exists, otherwise
		// the player's soul.
		if(target == null)
		target = BattleDR.current != null ? BattleDR.current.soul : Player.entity.soul;

		LookAt(target.GlobalPosition);
		RotationDegrees += fix;

		if(keepAngle != null)
		{
			keepAngle.GlobalRotationDegrees = angleFixed;
		}
	}
}
