/*
 * Tracks camera X divided by divide, plus startX, and keeps Y unchanged; for example, camera X 300
 * with divide 1.5 gives X 200.
 */
using Godot;

public partial class Parallax : Node2D
{
	[Export] private float startX;
	[Export] private float divide = 1.5f;

	public override void _Process(double delta)
	{
		GlobalPosition = new Vector2(CameraController.instance.GlobalPosition.X /divide + startX, GlobalPosition.Y);
	}
}
