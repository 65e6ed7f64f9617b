/*
 * Launches the party over a gap when the player walks into the vent's trigger area, but only if no
 * other event is already running. The event first pulls the moving entities toward the vent for 10
 * units of Main.deltaTime. It then starts one jump coroutine per member, spaced partyDelay apart,
 * and waits for the last one to finish. Each jump spins the entity and carries it along a curve
 * through the two arc nodes.
 */
using Godot;
using System.Collections.Generic;
using System.Collections;

/// <summary>
/// A vent that shoots the player into the air...
/// </summary>
public partial class JumpVent : Node2D {
	/// <summary>
	/// Needs at least two nodes, because Jump reads arc[0] and arc[1] as the curve's control
	/// points.
	/// </summary>
	[Export] private Node2D[] arc;
	[Export] private float time = 30;
	[Export] private float partyDelay = 20;

	private Area2D area;

	private readonly AudioStream audio = GD.Load<AudioStream>("res://Audio/Sounds/snd_steamworks_13_vent.wav");

	public override void _EnterTree() {
		// The first child must be an Area2D, or this cast fails.
		area = GetChild<Area2D>(0);
		area.BodyEntered += OnTrigger;
	}

	void OnTrigger(Node other) {
		if(other == Player.entity && Main.inEvent == null) Main.inEvent = Coroutine.Start(Event());
	}

	IEnumerator Event() {
		Party.StopMoving();
		Party.UpdateFollowerEntities();

		Coroutine jump = null;
		// In a split party, only the split group is moved. Otherwise every follower is.
		Entity[] parties = Player.IsPartySplit() ? Party.GetSplitParty() : Party.GetAllFollowers();

		float t = 0;
		while(t < 10) {
			// Each frame closes 0.15 × deltaTime of the remaining distance, so entities ease
			// toward the vent without snapping onto it.
			foreach(var entity in parties) entity.GlobalPosition = entity.GlobalPosition.Lerp(this.GlobalPosition, Main.deltaTime * 0.15f);
			yield return null;
			t += Main.deltaTime;
		}

		foreach(var member in parties) {
			jump = Coroutine.Start(Jump(member));

			t = 0;
			while(t < partyDelay) {
				yield return null;
				t += Main.deltaTime;
			}
		}

		while(jump?.done == false) yield return null;
		if(Player.entity != Player.instance.splitEntity) Player.instance.ResetFollowStep();
	}

	IEnumerator Jump(Entity entity) {
		Audio.PlaySound(audio).Bus = "Reverb";	

		Coroutine spin = Coroutine.Start(CommonEvents.SpinEntity(entity, 2f));

		Vector2 start = entity.GlobalPosition;

		// Runs one unit past time. The eased parameter is clamped at 1, so the last frames hold
		// the entity at the end of the curve.
		for(float t = 0; t <= time + 1; t += Main.deltaTime) {
			entity.GlobalPosition = Common.Beizier(
				start,
				arc[0].GlobalPosition,
				arc[1].GlobalPosition,
				Mathf.SmoothStep(0, 1, Mathf.Min(t / time, 1))
			);

			yield return null;
		}

		Coroutine.Stop(spin);
	}
}
