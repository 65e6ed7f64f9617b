/*
 * Lets the party sit on a bench. A coroutine moves the followers to seats cached from the node's
 * children and plays sitting animations and optional music. It then waits for a confirm press or
 * EndSit, and restores the earlier music, colliders and following. isMainEvent records whether
 * Interact started the sit.
 */
using Godot;
using System.Collections;

public partial class Bench : Area2D, Interacteable {

	[Export] SaveFile.Flags flag = SaveFile.Flags.None;
	[Export] AudioStream sound;
	[Export] float volume = 0.7f;
	[Export] Entity.AlignDir alignDir = Entity.AlignDir.Vertical;

	public string overrideInteract;

	bool isMainEvent;

	[Signal] public delegate void SatEventHandler();
	[Signal] public delegate void EndSitEventHandler();

	Vector2[] pos;

	public override void _EnterTree() {
		// Child 0 is skipped and every later child must be a Node2D seat, so four children give
		// three positions.
		pos = new Vector2[GetChildCount() - 1];
		for (int i = 0; i < pos.Length; i++) {
			pos[i] = GetChild<Node2D>(i + 1).GlobalPosition;
		}
	}

	public void Interact() {
		if (overrideInteract != null) {
			TextSystem.GetText(in overrideInteract);
			return;
		}

		// Y grows downward in Godot, so sitting starts only when the player stands below the
		// bench; otherwise input is handed back.
		if (Player.entity.GlobalPosition.Y > GlobalPosition.Y) {
			Main.inEvent = Coroutine.Start(SitEvent());
			isMainEvent = true;
		}
		else {
			Player.instance.canInput = true;
		}

	}

	public IEnumerator SitEvent() {
		var previousMusic = Audio.music.Stream;
		Party.ChangeCollider(false);
		Audio.FadeSound(Audio.music, 1.0f);
		Party.MoveFollowersTo(pos, 0.65f, false, Entity.Direction.South, Entity.AlignDir.Auto);
		while(!Party.IsStopped()) {
			yield return null;
		}
		Party.UpdateFollowerEntities();
		PartyAnim();

		if (sound != null) {
			Audio.ChangeMusic(sound, 0.5f, volume, 1.0f);
		}

		float t = 0.0f;
		while (t < 60.0f) {
			yield return null; t += Main.deltaTime;
		}

		EmitSignal(SignalName.Sat);

		var wait = ToSignal(this, SignalName.EndSit);

		// When Interact did not start the sit, this holds until Main.inEvent clears or EndSit
		// fires, before confirm input counts.
		while (!isMainEvent && Main.inEvent != null && wait.GetResult() == null) {
			yield return null;
		}

		while (!Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]) && !Input.IsActionJustPressed(Main.keys[5]) && wait.GetResult() == null) {
			yield return null;
		}

		Audio.FadeSound(Audio.music, 0.5f);

		t = 0.0f;
		while(t < 30.0f) {
			yield return null; t += Main.deltaTime;
		}
		while (!Audio.routine.done) {
			yield return null;
		}
		
		Audio.ChangeMusic(previousMusic, 0.5f, 1.0f, 1.0f);
		Party.LookAt(Entity.Direction.South);
		Party.UpdateAnim();
		Party.ChangeCollider(true);
		Player.instance.ResetFollowStep();
		yield return null;
		isMainEvent = false;

	}

	static void PartyAnim() {
		Entity[] entities = Party.GetAllFollowers(true);
		for (int i = 0; i < entities.Length; i++) {
			entities[i].sprite.FlipH = false;
			// Axis always plays TramSit, and Clover overrides only with the hat; everyone else
			// picks the world-flag or plain animation.
			switch (entities[i].id) {
				case Entity.IDs.Clover:
					if (Player.entity.animMod == Entity.AnimMods.Hat) {
						entities[i].anim.Play("SitBenchHat");
						continue;
					}
					break;
				case Entity.IDs.Axis: 
					entities[i].anim.Play("TramSit"); continue;
			}

			if (SaveFile.HasFlag(SaveFile.Flags.IsInDW)) {
				entities[i].anim.Play("SitBenchDW");
				continue;
			}
			entities[i].anim.Play("SitBench");

		}
	}
}
