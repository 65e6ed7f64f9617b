/*
 * Gives the current room this area's camera limit when the player enters.
 */
using Godot;

public partial class SetCamLimit : Area2D
{
	[Export]
	Vector2[] limit;
	public override void _Ready()
	{
		this.BodyEntered += Touched;
	}

	void Touched(Node other)
	{
		if(other == Player.entity)
		{
			Room.current.cameraLimit = this.limit;
		}
	}
}
