/*
 * Sends Kanako through the gate and handles control swapping between her and the base entity.
 * Event first checks three things in order: that the player isn't already controlling the base
 * while split, that Kanako is in the party, and that the note flag is set. It then walks her to
 * the near side of the gate and eases her across. Who is in control decides the outcome: a
 * base-controlled party switches control to Kanako and emits GateEnter. Otherwise control returns
 * to the base entity, either directly or through Jumping, and GateExit is emitted. The first
 * crossing adds a dialogue and sets the KanakoGateEvent flag.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;

public partial class KanakoGate : Node2D {
	[Signal] public delegate void GateEnterEventHandler();
	[Signal] public delegate void GateExitEventHandler();

	public void EventTrigger() => Main.inEvent = Coroutine.Start(Event());

	public void JumpBack() => Main.inEvent = Coroutine.Start(Jumping());

	IEnumerator Jumping() {
		if(Player.instance.splitEntity == null) {
			Player.instance.canInput = true;
		} else {
			// Clearing layer and mask lets the split entity pass through obstacles during the jump
			// back.
			Player.instance.splitEntity.CollisionLayer = 0;
			Player.instance.splitEntity.CollisionMask = 0;

			// The nested coroutine has to finish before control is handed back to the base entity.
			yield return CommonEvents.EntityJump(Player.instance.splitEntity, Player.instance.baseEntity.GlobalPosition, 45, "snd_cardrive.wav", "Spin", 40, true, 7);

			Player.AssumeControl(Player.instance.baseEntity, false, true);
			Player.instance.ResetFollowStep();
			Player.UpdateSplitEntity();

			EmitSignal(SignalName.GateExit);
		}
	}

	IEnumerator Event() {
		// This blocks a repeat trigger while Kanako is away and the base entity is in control.
		if(Player.instance.splitEntity != null && Player.instance.controlling == Player.instance.baseEntity) {
			Player.entity.StopMoving();
			yield return null;
			yield break; //prevent the player from just sending kanako repeatedly
		}

		Party.LookAt(GlobalPosition);

		// Party ID 1 covers Kanako and all of her variants.
		if(!SaveFile.current.activeParty.Contains(1)) { //if no kanako or none of kanako's variants
			TextSystem.GetText("KanakoGateNoKanako");
			while(TextSystem.instance.Visible) yield return null;
			yield break;
		}

		if(!SaveFile.current.flags.Contains(SaveFile.Flags.KanakoGateNote)) {
			TextSystem.GetText("KanakoGateBefore");
			while(TextSystem.instance.Visible) yield return null;
			yield break;
		}

		if(!SaveFile.current.flags.Contains(SaveFile.Flags.KanakoGateEvent)) {
			TextSystem.GetText(SaveFile.HasFlag(SaveFile.Flags.KanaViolentStart) ? "KanakoGateEventWeird" : "KanakoGateEvent");
			while(TextSystem.instance.Visible) yield return null;

			Player.entity.LookAt(Vector2.Up);
		}

		Entity kana = Party.GetOWEntityByID(Entity.IDs.Kanako);

		//choose where kanako will go based on the position of the gate and kanako
		//endPos - the position where kanako will go (up above or down below), startPos - the position kanako starts from
		Vector2 endPos, startPos;
		// Kanako starts 20 units on her own side of the gate and ends 20 units on the far side.
		// For example, if she is below the gate, she starts 20 below it and ends 20 above it.
		if(kana.GlobalPosition.Y > GlobalPosition.Y) {
			endPos = GlobalPosition + Vector2.Up * 20;
			startPos = GlobalPosition + Vector2.Down * 20;
		} else {
			endPos = GlobalPosition + Vector2.Down * 20;
			startPos = GlobalPosition + Vector2.Up * 20;
		}

		Party.ChangeCollider(false);
		kana.DoAutoAlign(startPos, 1, Entity.Animations.Walk, alignDir: Entity.AlignDir.Auto);
		while(kana.moving != null) yield return null;

		CameraController.instance.follow = kana;
		kana.currentAnim = Entity.Animations.Walk;

		bool soundPlayed = false;
		float t = 0;

		// The KanakoGateEvent flag is only set at the end of the first crossing, so that crossing
		// takes 60 units and later ones take 30.
		float time = SaveFile.HasFlag(SaveFile.Flags.KanakoGateEvent) ? 30 : 60;
		while(t <= time + 1) {
			Vector2 pathPos = startPos.Lerp(endPos, t / time);
			// Kanako chases the moving path point at 0.2 × deltaTime per frame, so she trails it
			// instead of matching it.
			kana.GlobalPosition = kana.GlobalPosition.Lerp(pathPos, Main.deltaTime * 0.2f);
			kana.LookAt(endPos);

			// The sound plays once, on the first frame past the halfway point.
			if(!soundPlayed && t / time > 0.5f) {
				Audio.PlaySound("snd_shadowpendant_ch1.wav");
				soundPlayed = true;
			}

			yield return null;
			t += Main.deltaTime;
		}

		kana.currentAnim = Entity.Animations.Idle;

		if(Player.instance.controlling == Player.instance.baseEntity) {
			Player.AssumeControl(kana, false, true);
			Player.entity.CollisionLayer = 0;
			EmitSignal(SignalName.GateEnter);

			// Save slot 25 counts how many times Kanako has been sent through the gate.
			SaveFile.current.values[25]++;
		} else {
			// If the controlled entity is more than 80 units from the base entity, it jumps back.
			// Otherwise control switches over on the spot.
			if(Player.instance.controlling.GlobalPosition.DistanceTo(Player.instance.baseEntity.GlobalPosition) > 80) yield return Jumping();
			else {
				Player.AssumeControl(Player.instance.baseEntity, false, true);
				Player.instance.ResetFollowStep();
				EmitSignal(SignalName.GateExit);
			}
		}

		Player.UpdateSplitEntity();
		Party.ChangeCollider(true);

		if(Player.entity != Player.instance.baseEntity) {
			// When a non-base entity stays in control, its layer and mask are set to 1 after the
			// party colliders are switched back on.
			Player.entity.CollisionLayer = 1;
			Player.entity.CollisionMask = 1;
		}

		if(!SaveFile.current.flags.Contains(SaveFile.Flags.KanakoGateEvent)) {
			t = 0;
			// Two 30-unit waits give the player's input time to settle before Kanako turns and
			// speaks.
			while(t < 30) { yield return null; t += Main.deltaTime; }
			kana.LookAt(Player.entity.GlobalPosition); //sometimes there's lag between the player pressing a button and the game actually performing it so a delay is good here

			t = 0;
			while(t < 30) { yield return null; t += Main.deltaTime; }

			TextSystem.GetText(SaveFile.HasFlag(SaveFile.Flags.KanaViolentStart) ? "KanakoGateEvent2Weird" : "KanakoGateEvent2");
			while(TextSystem.instance.Visible) yield return null;

			SaveFile.AddFlag(SaveFile.Flags.KanakoGateEvent);
		}
	}
}
