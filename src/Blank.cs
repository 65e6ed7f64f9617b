/*
 * Spins a bullet that has no motion of its own, with the spin speed ramping up linearly over
 * easeIn time units.
 */
using Godot;

[GlobalClass]
public partial class Blank : IBullet {
	[Export] float randomRotation;
	[Export] float rotationOverTime;
	[Export] float easeIn;
	private float easing;

	public override void _Ready() {
		if(randomRotation > 0) {
			RotationDegrees = Main.RandomRange(0, randomRotation);
		}
		// A zero easeIn means no ramp, so easing/easeIn is 1 from the start and the division never
		// divides by zero.
		if(easeIn == 0) {
			easing = 1; easeIn = 1;
		}
	}
	public override void _Process(double delta) {
		if(rotationOverTime != 0) {
			RotationDegrees += rotationOverTime * Main.deltaTime * easing / easeIn;
		}
		if(easing < easeIn) {
			easing += Main.deltaTime;
		}
	}
}
