/*
 * Rotates this node each frame by spd degrees, scaled by Main.deltaTime.
 */
using Godot;

public partial class Spin : Node2D {

	[Export] float spd;

	public override void _Process(double delta) {
		RotationDegrees += spd * Main.deltaTime;
	}

}
