/*
 * Cycles a hazard through idle, warning and active phases, each timed by a countdown in
 * Main.deltaTime units: particles warn for 60 units, then the collision shape is on and the sound
 * plays for lasting units, then the shape is off for delay units. The stream widens only while
 * active.
 */
using Godot;

public partial class HurtFountainStream : Area2D {
	[Export] private Node2D stream;
	[Export] private CpuParticles2D particle;
	[Export] private CollisionShape2D shape;
	[Export] private AudioStreamPlayer2D sound;
	[Export] private float delay;
	[Export] private float lasting = 80;
	[Export] private float time = -1;

	private byte state;
	private Vector2 startScale;

	public override void _Ready() {
		// An unset time of -1 makes the first warning wait one full delay.
		if (time==-1) time = delay;
		shape.SetDeferred(CollisionShape2D.PropertyName.Disabled, true);
		startScale = stream.Scale;
	}

	public override void _Process(double delta) {

		stream.Scale = new Vector2(Mathf.Lerp(stream.Scale.X, startScale.X * (state==2 ? 1 : 0), Main.deltaTime*0.2f), startScale.Y);

		if (time > 0) { 
			time -= Main.deltaTime;
			return;
		}


		switch (state) {
			case 0:
			// A new warning waits until the previous particle burst has stopped.
			if (particle.Emitting) return;
			state = 1;
			particle.Emitting = true;
			time = 60;
			break;

			case 1:
			sound?.Play();
			shape.SetDeferred(CollisionShape2D.PropertyName.Disabled, false);

			time = lasting;
			state = 2;
			break;

			case 2:
			state = 0;
			shape.SetDeferred(CollisionShape2D.PropertyName.Disabled, true);
			time = delay;
			break;
		}
	}
}
