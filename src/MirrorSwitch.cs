/*
 * A beam target that adds itself to the beam's switches. Toggle records the state, plays ON or
 * OFF, and shows the reflection only while on.
 */
using Godot;

[GlobalClass]
public partial class MirrorSwitch : Area2D, IPuzzle
{
	[Export] LightBeam beam;

	[ExportSubgroup("Components")]
	[Export] AnimationPlayer anim;
	[Export] Node2D reflection;

	private const string on = "ON";
	private const string off = "OFF";
	public bool active { get; set; }

	public override void _Ready()
	{
		beam.switches.Add(this);
	}

	public void Toggle(bool state)
	{
		active = state;

		anim.Play(state ? on : off);
		reflection.Visible = state;
	}
}
