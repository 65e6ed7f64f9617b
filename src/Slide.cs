/*
 * Puts the player into a slide when its body enters this area from above the nearest child node,
 * and shows dust and plays a slide sound. Player.instance.slide records which Slide the player is
 * on; _Process reads it every frame, and Exit clears it only while it still points here.
 */
using Godot;
using System.Linq;

public partial class Slide : Area2D {
	private AudioStreamPlayer sound;
	private Node2D particle;
	private System.Collections.Generic.List<Node2D> areas = new ();
	private readonly Vector2 hidden = Vector2.One * 999999f;
	public override void _EnterTree() {
		// _EnterTree runs again on every re-entry, so this guard stops the children and signal
		// handlers from being added twice.
		if (particle != null) return;
		AddChild(particle = GD.Load<PackedScene>("res://Objects/Particles/SlideDust.tscn").Instantiate<Node2D>());
		particle.Position = hidden;
		BodyEntered += Enter;
		BodyExited += Exit;
		// Runs after the particle is added but before the sound player, and every child present
		// must be a Node2D or the cast throws.
		foreach (Node c in GetChildren()) areas.Add((Node2D)c);
		AddChild(sound = new AudioStreamPlayer{
			Stream = GD.Load<AudioStream>("res://Audio/Sounds/slide.wav"),
			Bus = "Sound",
			VolumeDb = Mathf.LinearToDb(1.5f)
		});
	}
	public override void _Process(double delta) {
		if (Player.instance.slide == this && Player.entity.currentAnim == Entity.Animations.Slide) {
			particle.GlobalPosition = Player.instance.controlling.GlobalPosition;
		}
		else {
			// The particle is parked far away instead of being hidden.
			particle.GlobalPosition = hidden;
		}
	}
	private void Enter(Node other) {
		if (other == Player.entity) {
			Node2D[] areaInOrder = areas.OrderBy(x => x.GlobalPosition.DistanceSquaredTo(Player.instance.controlling.GlobalPosition)).ToArray();
			// Godot's Y axis points down, so a smaller Y means the player came in above the
			// closest node.
			if (Player.entity.GlobalPosition.Y < areaInOrder[0].GlobalPosition.Y) {
				Audio.PlaySound("snd_noise.wav", 0.8f);
				sound.Play();
				Player.instance.controlling.currentAnim = Entity.Animations.Slide;
				Player.instance.controlling.UpdateAnim(immediate: true);
				Player.instance.UpdateDangerOverlay();
			}
			Player.instance.slide = this;
		}
	}
	private void Exit(Node other) {
		// Checking for this slide stops a late exit from an older slide from clearing one the
		// player has just entered.
		if (other == Player.entity && Player.instance.slide == this) {
			Player.instance.slide = null;
			if (Player.entity == Player.instance.baseEntity) Player.instance.ResetFollowStep();
			Player.instance.controlling.LookAt(Vector2.Down);
			sound.Stop();
		}
	}
}
