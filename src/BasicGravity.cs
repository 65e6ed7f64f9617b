/*
 * Moves a bullet like a projectile: gravity accelerates its velocity each frame, the velocity then
 * moves it, with optional spin and lifetime.
 */
using Godot;

[GlobalClass]
public partial class BasicGravity : IBullet {
	[Export] public Vector2 direction;
	[Export] public Vector2 gravity = new Vector2(0, .05f);
	[Export] public float time = -100;
	[Export] public float rotate;

	public override void _Process(double delta) {
		base._Process(delta);
		// At the default -100 it never expires; above -50 it counts down and frees itself at zero
		// or below.
		if(time > -50) { //-100 lehet tov√°bb √©l
			time -= Main.deltaTime;
			if(time <= 0) {
				QueueFree();
			}
		}
		if(rotate != 0) {
			RotationDegrees += rotate * Main.deltaTime;
		}


		direction += gravity * Main.deltaTime;
		GlobalPosition += direction * Main.deltaTime;
	}
}
