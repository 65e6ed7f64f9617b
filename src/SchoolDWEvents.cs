/*
 * Plays the cutscene that follows a chase as one coroutine, PostChase, which waits on frame timers
 * built from Main.deltaTime, on TextSystem's dialogue box closing, and on each entity's moving
 * field being non-null while an auto move runs. After the opening lines, the cast is staged and
 * the player's answer to PostChase3 picks one of two outcomes. The cast is then carried off along
 * a curve, the screen fades to black, and the lake room loads and starts LakeFallEvent. The arrays
 * are read by fixed index, so entities needs at least eight entries and objects at least
 * seventeen.
 */
using Godot.Collections;

using Newtonsoft.Json;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using System.Runtime.InteropServices.JavaScript;

using Godot;


using JsonSerializer = System.Text.Json.JsonSerializer;

public partial class SchoolDWEvents : Node2D, IEvent {
	[Export] public Entity[] entities;
	[Export] public Node2D[] objects;

	public IEnumerator PostChase () {
		// The chase node's position is read before EndChase runs and is later the point the first
		// two entities turn to face.
		var chase = (SchoolDWChase)objects[7];
		var pos = chase.GlobalPosition;
		yield return EndChase();
		TextSystem.GetText("PostChase1");
		while (TextSystem.instance.Visible) yield return null;
		// Each wait of this form ends on the first frame where the summed deltaTime reaches the
		// limit; at a steady deltaTime of 1 this one lasts 30 frames.
		double time = 0;
		while (time < 30) {
			yield return null;
			time += Main.deltaTime;
		}
		for (var i = 0; i < 2; i++) entities[i].LookAt(pos);
		time = 0;
		while (time < 30) {
			yield return null;
			time += Main.deltaTime;
		}
		TextSystem.GetText("PostChase2");
		while (TextSystem.instance.Visible) yield return null;
		Room.current.DoMusic(2);
		entities[6].Reparent(chase, true); entities[6].ProcessMode = Node.ProcessModeEnum.Always;
		entities[4].ZIndex = 2; entities[5].ZIndex = 2;
		entities[7].ZIndex = 1;
		entities[2].ZIndex = -1; entities[3].ZIndex = -1;
		entities[6].GlobalPosition = new(-4870, -210);
		var moveTo = new Vector2(-4990, -210);
		// pos is reused as the start of entity 6's walk, which is spread over 100 time units; at
		// time 50 its X is halfway, -4930.
		pos = entities[6].GlobalPosition;
		int[] doWalk = { 0, 1, 6, 7 };
		for (int i = 0; i < doWalk.Length; i++) entities[doWalk[i]].currentAnim = Entity.Animations.Walk;
		entities[6].anim.SpeedScale = .5f;
		var offset = Vector2.Left * 20;
		Vector2[] posGoal = { new Vector2(-24, 36), new Vector2(-25, -33), new Vector2(48, 24) };
		CameraController.instance.target = null;
		time = 0;
		while (time < 100) {
			// Entities 4, 2 and 7 ease toward their goals by 5% of the remaining gap per unit of
			// deltaTime, so they slow as they close in and may stop short when the loop ends.
			entities[4].Position = entities[4].Position.Lerp(posGoal[0], 0.05f * Main.deltaTime);
			entities[2].Position = entities[2].Position.Lerp(posGoal[1], 0.05f * Main.deltaTime);
			entities[6].GlobalPosition = pos.Lerp(moveTo, (float)time / 100);
			entities[0].Position = objects[8].GlobalPosition.Lerp(objects[8].GlobalPosition + offset, (float)time / 100);
			entities[1].Position = objects[9].GlobalPosition.Lerp(objects[9].GlobalPosition + offset, (float)time / 100);
			entities[7].Position = entities[7].Position.Lerp(posGoal[2], 0.05f * Main.deltaTime);
			yield return null;
			time += Main.deltaTime;
		}
		for (int i = 0; i < doWalk.Length; i++) entities[doWalk[i]].currentAnim = Entity.Animations.Idle;
		yield return null;
		entities[6].anim.Play("CrossedArms");
		time = 0;
		while (time < 60) {
			yield return null;
			time += Main.deltaTime;
		}
		TextSystem.GetText("PostChase3");
		while (TextSystem.instance.Visible) yield return null;
		// A lastPrompt of 0 means the first answer: the panic-and-jump outcome. Any other value
		// takes the fight outcome.
		if (TextSystem.lastPrompt == 0) {
			yield return TextSystem.Routine("PostChase3A");
			yield return TextSystem.Routine("PostChase3A2");
			CameraController.instance.follow = null;
			entities[0].DoAutoMove(entities[1].GlobalPosition + Vector2.Left * 10, 1.25f, Entity.Animations.Run, Entity.Animations.None);
			while (entities[0].moving != null) yield return null;
			yield return null;
			string anim = "KPanicRun";
			entities[0].ShakeAnimChange(anim, 10, 1, "snd_grab.wav");
			entities[0].anim.Stop();
			entities[0].sprite.FlipH = false;
			entities[1].Visible = false;
			yield return Coroutine.Wait(30);
			entities[0].DoAutoMove(objects[16].GlobalPosition, 1, Entity.Animations.None, Entity.Animations.None);
			// The panic run is replayed on every frame of the move so it stays the animation for
			// the whole trip to objects[16].
			while (entities[0].moving != null) {
				entities[0].anim.Play(anim);
				yield return null;
			}
			entities[0].anim.Play("KPanicJump");
		} else {
			// The other answer adds one to a counter stored in the save file.
			SaveFile.current.values[SaveFile.kanakoAngry]++;
			Audio.PlaySound("snd_weaponpull.wav");
			entities[0].currentAnim = Entity.Animations.BattleStart;
			time = 0;
			while (time < 30) {
				yield return null;
				time += Main.deltaTime;
			}
			entities[0].currentAnim = Entity.Animations.BattleIdle;
			time = 0;
			while (time < 70) {
				yield return null;
				time += Main.deltaTime;
			}
			TextSystem.overridePlayer = false;
			TextSystem.GetText("PostChase3B");
			while (TextSystem.instance.Visible) yield return null;
			entities[6].anim.SpeedScale = 1;
			entities[6].anim.Play("Punch0");
			Audio.PlaySound("snd_boost.wav", 1, .85f);
			entities[6].Shake(-200);
			time = 0;
			while (time < 30) {
				yield return null;
				time += Main.deltaTime;
			}
			TextSystem.overridePlayer = false;
			TextSystem.GetText("PostChase3B2");
			// The dialogue box is left open here and closed by TextSystem.End once the punch
			// lands.
			entities[1].DoAutoMove(entities[6].GlobalPosition + Vector2.Left * 40, 2f, Entity.Animations.Walk, Entity.Animations.Idle);
			time = 0;
			while (time < 30) {
				yield return null;
				time += Main.deltaTime;
			}
			while (entities[1].moving != null) yield return null;
			entities[1].currentAnim = Entity.Animations.AttackReady;
			time = 0;
			while (time < 10) {
				yield return null;
				time += Main.deltaTime;
			}
			entities[6].anim.Play("Punch1");
			Audio.PlaySound("snd_rudebuster_hit.wav", 1, .95f);
			time = 0;
			while (time < 5) {
				yield return null;
				time += Main.deltaTime;
			}
			TextSystem.End();
			CameraController.Shake(15, 5);
			entities[6].shake = 0;
			entities[1].currentAnim = Entity.Animations.Idle;
			entities[1].UpdateAnim(true);
			yield return null;
			entities[1].anim.Play("Surprise");
			entities[1].sprite.FlipH = true;
			entities[0].currentAnim = Entity.Animations.Hurt;
		}
		// The fourth entry is an offset, not a position; the camera pans by half of it, 100 units
		// to the left.
		Vector2[] startpos = { entities[0].GlobalPosition, entities[1].GlobalPosition, objects[11].GlobalPosition, Vector2.Left * 200 };
		entities[0].collider.Disabled = true;
		var cameraPan = Coroutine.Start(CameraController.Pan(CameraController.instance.GlobalPosition + startpos[3] / 2, .5f, true, 400));
		Coroutine arc = null;
		// This branches again on lastPrompt as it stands after the branch's dialogue, so entity 0
		// leaps alone in one case and both lead entities slide together in the other.
		if (TextSystem.lastPrompt == 0) {
			arc = Coroutine.Start(Common.Arc(entities[0], startpos[0], startpos[2] + Vector2.Up * 50, objects[12].GlobalPosition, 100));
			Audio.PlaySound("snd_wing_ch1.wav").Bus = "Reverb";
			while (!arc.done) yield return null;
			arc = null;
		} else {
			time = 0;
			while (time < 60) {
				// A curve from each entity's start through objects[11] to objects[12]; at time 30
				// it sits at t = 0.5.
				for (int i = 0; i < 2; i++)
					entities[i].Position = Common.Beizier(startpos[i], startpos[2], objects[12].GlobalPosition, (float)time / 60);
				yield return null;
				time += Main.deltaTime;
			}
		}
		while (!cameraPan.done) yield return null;
		entities[6].anim.Play("Idle");
		time = 0;
		while (time < 60) {
			yield return null;
			time += Main.deltaTime;
		}
		for (int i = 2; i <= 5; i++)
			entities[i].DoAutoMove(entities[i].GlobalPosition + Vector2.Right * 200, 1);
		entities[6].DoAutoMove(new Vector2(-5048, entities[6].GlobalPosition.Y), .5f, Entity.Animations.Walk);
		// entities[6].moving has just been set by the call above, so its first target is read
		// safely, and entity 7 stops 20 right and 30 down from it.
		entities[7].DoAutoMove(entities[6].moving.pos[0] + new Vector2(20, 30), .65f, Entity.Animations.Walk);
		entities[7].ZIndex = 3;
		while (entities[6].moving != null || entities[7].moving != null) yield return null;
		yield return null;
		entities[6].anim.Play("CrossedArms");
		time = 0;
		while (time < 60) {
			yield return null;
			time += Main.deltaTime;
		}
		TextSystem.GetText("PostChase4");
		while (TextSystem.instance.Visible) yield return null;
		CameraController.Transition(Main.colorBlack, 80);
		while (!CameraController.transitionRoutine.done) yield return null;
		yield return null;
		time = 0;
		while (time < 30) {
			yield return null;
			time += Main.deltaTime;
		}
		var sound = Audio.PlaySound("watersplash.mp3");
		// The sound gets one frame before its Playing flag is polled.
		yield return null;
		while (sound.Playing) yield return null;
		time = 0;
		while (time < 60) {
			yield return null;
			time += Main.deltaTime;
		}
		// Entity 1 was hidden in the first outcome and is shown again before the room change.
		entities[1].Visible = true;
		Room.LoadRoom(Room.IDs.SchoolDWLake, true);
		yield return null;
		// The new room's routine replaces the one stored in Main.inEvent.
		Main.inEvent = Coroutine.Start(LakeFallEvent());
	}

	/// <summary>
	/// Runs in the lake room after this node's room is gone, so it only touches the party: they
	/// come to on the shore under the fade in.
	/// </summary>
	static IEnumerator LakeFallEvent() {
		CameraController.instance.follow = Player.entity;
		Party.StopMoving();
		Party.LookAt(Entity.Direction.South);
		yield return CameraController.WaitTransition(Main.colorClearB, 60);
		yield return TextSystem.Routine("LakeFall");
		Player.instance.ResetFollowStep();
	}
}
