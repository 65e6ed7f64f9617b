/*
 * A cutscene runs as a coroutine: each `yield return null` waits one frame, and the other yields
 * wait on nested routines such as dialogue (`TextSystem.Routine`) or timed waits. Hand-rolled
 * timers add up `Main.deltaTime` and drive `Lerp` or `Beizier` paths for the party, `entities[0]`,
 * `entities[2]`, Kanako and the `nodes[10]`/`nodes[11]` props, all read from the class's shared
 * `nodes` and `entities` arrays. The first half plays in the current room and ends in a fade to
 * black. It then loads `ChujinDWPostTram1`, rebuilds the party with two followers and plays a
 * second scene there. The run ends by writing counters, flags and `gameProgress` to the current
 * save.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public partial class ChujinDWEvents : Node2D
{
	/// <summary>
	/// Godot's source generator names this signal `EventNotifier`, dropping the `EventHandler`
	/// suffix from the delegate name.
	/// </summary>
	[Signal]
	public delegate void EventNotifierEventHandler();

	/// <summary>
	/// Steps run strictly in order and each waits on the one before, so it must be started through
	/// the game's coroutine runner rather than called directly.
	/// </summary>
	public IEnumerator TramAlt()
	{
		nodes[2].Visible = false;
		Party.LookAt(Vector2.Up);
		yield return Coroutine.Wait(60f);
		Party.Emoticon(Entity.Emoticons.Exclaim, true);
		Audio.ChangeMusic((Audio.AudioBlock)null, 2f);
		yield return TextSystem.Routine("TramEvent5");
		// Blocks until the player's emoticon node has been freed, so the explosion starts only
		// after the exclamation finishes.
		while (IsInstanceValid(Player.entity.emoticonObj))
		{
			yield return null;
		}
		Audio.PlaySound("snd_explosion.wav");
		CameraController.Shake(30f, 1f);
		Party.UpdateFollowerEntities();
		entities[0].anim.Play("Fall");
		// Index 0 is the player and index 1 the first follower; `partyStarts` and `partyTargets`
		// use the same order.
		Entity[] partyMembers = new Entity[2]
		{
			Player.entity,
			Player.instance.followers[0]
		};
		Vector2 dropFrom = nodes[1].GlobalPosition + Vector2.Up * 140f;
		Vector2 dropTo = nodes[1].GlobalPosition + Vector2.Down * 20f;
		Vector2[] partyStarts = new Vector2[2]
		{
			Player.entity.GlobalPosition,
			Player.instance.followers[0].GlobalPosition
		};
		Vector2[] partyTargets = null;
		partyMembers[1].anim.Play("Slide");
		partyMembers[1].sprite.FlipH = true;
		partyMembers[0].anim.Play("Hurt");
		float elapsed = 0f;
		float jumpDur = 30f;
		float progress;
		while (elapsed <= jumpDur)
		{
			progress = Mathf.Min(elapsed / jumpDur, 1f);
			// Filled on the first pass and reused afterwards; the landing points are the first
			// child of `nodes[3]` and `nodes[4]`, and the parents themselves act as curve control
			// points.
			if (partyTargets == null)
			{
				partyTargets = new Vector2[2]
				{
					nodes[3].GetChild<Node2D>(0).GlobalPosition,
					nodes[4].GetChild<Node2D>(0).GlobalPosition
				};
			}
			// Both members travel on the same `progress`, so they land on the same frame that
			// `entities[0]` reaches `dropTo`.
			for (int i = 0; i < 2; i++)
			{
				partyMembers[i].GlobalPosition = Common.Beizier(partyStarts[i], nodes[3 + i].GlobalPosition, partyTargets[i], progress);
			}
			entities[0].GlobalPosition = dropFrom.Lerp(dropTo, progress);
			yield return null;
			elapsed += Main.deltaTime;
		}
		entities[0].anim.Play("Land");
		entities[0].Shake(10f);
		CameraController.Shake(30f, 2f);
		for (elapsed = 0f; elapsed < 120f; elapsed += Main.deltaTime)
		{
			yield return null;
		}
		entities[0].LookAt(Vector2.Left);
		for (int j = 0; j < 2; j++)
		{
			partyMembers[j].LookAt(Vector2.Right);
		}
		for (elapsed = 0f; elapsed < 60f; elapsed += Main.deltaTime)
		{
			yield return null;
		}
		Room.current.DoMusic(1);
		yield return TextSystem.Routine("TramEvent6");
		// `doFacing` can only be set after `DoAutoMove`, because `moving` exists only once a move
		// has started.
		entities[0].DoAutoMove(new Vector2(nodes[5].GlobalPosition.X, entities[0].GlobalPosition.Y), 0.7f, Entity.Animations.Walk, Entity.Animations.Idle);
		entities[0].moving.doFacing = false;
		for (int j = 0; j < 2; j++)
		{
			partyMembers[j].DoAutoMove(partyMembers[j].GlobalPosition + Vector2.Left * 30f, 0.2f, Entity.Animations.Walk, Entity.Animations.Idle);
			partyMembers[j].moving.doFacing = false;
		}
		AudioStreamPlayer footstep = null;
		// Keeps looping while `entities[0]` is still moving and the party has not stopped, and
		// starts a new footstep once the previous sound instance is gone.
		while (entities[0].moving != null && !Party.IsStopped())
		{
			if (entities[0].moving != null && !IsInstanceValid(footstep))
			{
				footstep = Audio.PlaySound("snd_footstep2.wav");
			}
			yield return null;
		}
		elapsed = 0f;
		while (elapsed < 30f)
		{
			yield return null;
			elapsed += Main.deltaTime;
		}
		yield return TextSystem.Routine("TramEvent7Alt");
		yield return Coroutine.Wait(80f);
		Audio.ChangeMusic((AudioStream)null, 0.5f, 1f, 1f);
		Audio.PlaySound("snd_rocket_long.wav");
		yield return Coroutine.Wait(50f);
		entities[0].Emoticon(Entity.Emoticons.Question, false);
		while (IsInstanceValid(entities[0].emoticonObj))
		{
			yield return null;
		}
		yield return TextSystem.Routine("TramEvent7BAlt");
		Node2D wingTarget = nodes[11];
		Vector2 start = new Vector2(400f, 0f);
		Vector2 target = new Vector2(115f, 17f);
		// The bound goes one unit past 50 so the final frame lands exactly on `target`; with a
		// delta of 1, `i` reaches 51 and `Mathf.Min` clamps 51/50 to 1.
		for (float i = 0f; i <= 50f + 1f; i += Main.deltaTime)
		{
			wingTarget.GlobalPosition = start.Lerp(target, Mathf.Min(1f, i / 50f));
			yield return null;
		}
		Audio.PlaySound("snd_explosion.wav");
		CameraController.Shake(30f, 2f);
		Node2D wingSprite = wingTarget.GetChild<Node2D>(0);
		Player.entity.FlipSprite(false);
		Player.entity.anim.Play("Hurt");
		Player.instance.followers[0].anim.Play("Hurt");
		entities[0].FlipSprite(true);
		entities[0].anim.Play("Hurt_2");
		// Spawned far off screen at 9999,9999; the next frame's `Beizier` pass moves her to the
		// wing sprite's position.
		Entity kanako = Entity.Create(Entity.IDs.Kanako, Vector2.One * 9999f, Room.current, Entity.Direction.East);
		kanako.animMod = Entity.AnimMods.DW;
		yield return null;
		wingSprite.Visible = false;
		// Stored as `StringName` values so the per-frame `Play` calls below reuse them instead of
		// converting a string every frame.
		StringName fallenAnim = "Fallen";
		StringName hurtAnim = "Hurt_2";
		StringName angryAnim = "Angry2";
		target = new Vector2(14f, 22f);
		kanako.ZIndex = 1;
		for (float i = 0f; i <= 90f + 1f; i += Main.deltaTime)
		{
			kanako.anim.Play(hurtAnim);
			// This `Beizier` overload takes a float in place of a control point; the start is read
			// from `wingSprite` each frame.
			kanako.GlobalPosition = Common.Beizier(wingSprite.GlobalPosition, 50f, target, Mathf.Min(1f, i / 90f));
			yield return null;
		}
		kanako.ShakeAnimChange(fallenAnim);
		kanako.ZIndex = 0;
		yield return Coroutine.Wait(60f);
		kanako.ShakeAnimChange("Kneel4");
		yield return Coroutine.Wait(60f);
		yield return TextSystem.Routine("TramEvent8Alt");
		kanako.Emoticon(Entity.Emoticons.Exclaim, true);
		kanako.anim.Play("Kneel6");
		kanako.anim.Stop();
		while (IsInstanceValid(kanako.emoticonObj))
		{
			yield return null;
		}
		Room.current.DoMusic(1);
		entities[0].anim.Play("Idle");
		Party.LookAt(Entity.Direction.West);
		// The awaiter is created before `GetText` so the early notify cannot fire unobserved; once
		// it completes, the angry animation is replayed each frame until the text box closes.
		SignalAwaiter eventFinishedNotify = ToSignal(TextSystem.instance, TextSystem.SignalName.EventNotifierEarly);
		TextSystem.GetText("TramEvent9Alt");
		while (TextSystem.instance.Visible)
		{
			if (eventFinishedNotify.IsCompleted)
			{
				kanako.anim.Play(angryAnim);
			}
			yield return null;
		}
		Audio.ChangeMusic((Audio.AudioBlock)null, 2f);
		Entity axis = Player.instance.followers[0];
		axis.ShakeAnimChange("GrabPrepare", 40f);
		// Waits for the shake set by `ShakeAnimChange` to run out before the jump.
		while (axis.shake > 0f)
		{
			yield return null;
		}
		start = axis.GlobalPosition;
		target = entities[0].GlobalPosition + new Vector2(-10f, -20f);
		Audio.PlaySound("snd_heavyswing.wav");
		axis.ZIndex = 1;
		axis.anim.Play("Jump");
		for (elapsed = 0f; elapsed <= 90f + 1f; elapsed += Main.deltaTime)
		{
			axis.GlobalPosition = Common.Beizier(start, 70f, target, Mathf.Min(1f, elapsed / 90f));
			yield return null;
		}
		axis.anim.Play("Grab");
		entities[0].ShakeAnimChange("Hurt_2", 10f, 1f, "snd_grab.wav");
		kanako.anim.Play("Surprise");
		yield return Coroutine.Wait(30f);
		yield return TextSystem.Routine("TramEvent10Alt");
		Room.current.DoMusic(3);
		// Two wing flaps, each waiting for its shake to end before the next 40-unit pause.
		for (int j = 0; j < 2; j++)
		{
			yield return Coroutine.Wait(40f);
			entities[0].Shake(15f);
			Audio.PlaySound("snd_wing_ch1.wav");
			while (entities[0].shake > 0f)
			{
				yield return null;
			}
		}
		yield return Coroutine.Wait(30f);
		entities[0].Shake(100f);
		while (entities[0].shake > 0f)
		{
			yield return null;
		}
		entities[0].anim.Play("Eject");
		// The collider is disabled so `entities[2]` can rise out of it unobstructed.
		entities[0].collider.Disabled = true;
		Audio.PlaySound("snd_jump_ch1.wav");
		CameraController.Shake(30f, 1f);
		Vector2 axisFrom = axis.GlobalPosition;
		Vector2 axisTo = start + Vector2.Right * 10f;
		start = entities[0].GlobalPosition + new Vector2(10f, -40f);
		target = entities[0].GlobalPosition + new Vector2(10f, -200f);
		axis.anim.Play("Hurt");
		entities[2].anim.Play("Jump");
		entities[2].FlipSprite(true);
		Audio.ChangeMusic((AudioStream)null, 0.5f, 1f, 1f);
		axis.ZIndex = 0;
		for (elapsed = 0f; elapsed <= 40f + 1f; elapsed += Main.deltaTime)
		{
			float t = Mathf.Min(1f, elapsed / 40f);
			axis.GlobalPosition = axisFrom.Lerp(axisTo, t);
			entities[2].GlobalPosition = start.Lerp(target, t);
			yield return null;
		}
		yield return Coroutine.Wait(60f);
		kanako.DoAutoMove(new Vector2(-75f, 40f), 1.5f, Entity.Animations.Walk, Entity.Animations.Idle);
		kanako.moving.dirAtEnd = Entity.Direction.West;
		Audio.PlaySound("snd_fall2.wav");
		entities[2].FlipSprite(false);
		target = new Vector2(40f, 20f);
		start = target + Vector2.Up * tramTime;
		for (elapsed = 0f; elapsed <= 40f + 1f; elapsed += Main.deltaTime)
		{
			float t = Mathf.Min(1f, elapsed / 40f);
			entities[2].GlobalPosition = start.Lerp(target, t);
			yield return null;
		}
		entities[2].ShakeAnimChange("Idle", 30f, 1f, "snd_grab.wav");
		yield return Coroutine.Wait(60f);
		axis.anim.Play("WestIdleDW");
		yield return TextSystem.Routine("TramEvent11Alt");
		entities[2].anim.Play("Bomb1");
		kanako.anim.Play("Surprise");
		axis.anim.Play("Hurt");
		Player.entity.anim.Play("Hurt");
		Player.entity.FlipSprite(false);
		Audio.PlaySound("snd_grab.wav");
		nodes[10].GlobalPosition = entities[2].GlobalPosition + new Vector2(-12f, -40f);
		for (elapsed = 0f; elapsed <= 60f; elapsed += Main.deltaTime)
		{
			yield return null;
		}
		yield return TextSystem.Routine("TramEvent12Alt");
		Audio.PlaySound("snd_heavyswing.wav");
		Node2D bombTarget = nodes[10];
		start = bombTarget.GlobalPosition;
		target = axis.GlobalPosition + new Vector2(10f, -50f);
		bool exploded = false;
		entities[2].anim.Play("Bomb2");
		// Progress is `elapsed / tramTime`, so the flight takes exactly `tramTime` of accumulated
		// delta.
		for (elapsed = 0f; elapsed <= tramTime; elapsed += Main.deltaTime)
		{
			// The bomb arcs through a control point halfway across in X and at Y = -80. It is not
			// clamped, so the last frame can overshoot slightly past target.
			bombTarget.GlobalPosition = Common.Beizier(start, new Vector2(Mathf.Lerp(start.X, target.X, 0.5f), -80f), target, elapsed / tramTime);
			// Fires once, on the first frame past 65%; with `tramTime` = 100 that is when
			// `elapsed` first exceeds 65.
			if (!exploded && elapsed / tramTime > 0.65f)
			{
				bombTarget.GetChild<AnimationPlayer>(0).Play("Explode");
				exploded = true;
			}
			yield return null;
		}
		CameraController.Transition(Main.colorBlack, 300f);
		// Closes any dialogue still open so no text box carries over into the room load.
		if (TextSystem.instance.Visible)
		{
			TextSystem.End();
		}
		while (!CameraController.transitionRoutine.done)
		{
			yield return null;
		}
		for (elapsed = 0f; elapsed <= 60f; elapsed += Main.deltaTime)
		{
			yield return null;
		}
		// The party is trimmed before the load, and one frame passes after `LoadRoom` before
		// followers are added, so they are created in the new room.
		Party.Remove(2);
		Room.LoadRoom(Room.IDs.ChujinDWPostTram1, true);
		yield return null;
		Party.AddFollower(Party.IDs.Kanako, false, false);
		Party.AddFollower(Party.IDs.Axis, true, false);
		Player.entity.anim.Play("FallenDW");
		yield return Coroutine.Wait(5f);
		// Offsets for the player, then the followers in the order they were added: Kanako, then
		// Axis.
		Vector2[] partyPositions = new Vector2[3]
		{
			Vector2.Zero,
			new Vector2(50f, -10f),
			new Vector2(-45f, -20f)
		};
		Party.SetPosition(partyPositions);
		// These indices depend on the `AddFollower` order above.
		kanako = Player.instance.followers[0];
		axis = Player.instance.followers[1];
		kanako.animMod = Entity.AnimMods.DW;
		axis.animMod = Entity.AnimMods.DW;
		kanako.anim.Play("Fallen");
		axis.anim.Play("KO");
		// The camera is set to follow the player, and a frame passes, before the fade-in starts.
		CameraController.instance.follow = Player.entity;
		yield return null;
		CameraController.Transition(Main.colorClearB, 300f);
		while (!CameraController.transitionRoutine.done)
		{
			yield return null;
		}
		Player.entity.Shake(30f);
		while (Player.entity.shake > 0f)
		{
			yield return null;
		}
		Audio.PlaySound("snd_wing_ch1.wav");
		Player.entity.FlipSprite(false);
		Player.entity.anim.Play("LandDW");
		yield return Coroutine.Wait(60f);
		Player.entity.LookAt(Vector2.Down);
		yield return Coroutine.Wait(60f);
		Player.entity.LookAt(Entity.Direction.West, false);
		yield return TextSystem.Routine("PostTramAlt1");
		Audio.PlaySound("snd_wing_ch1.wav");
		kanako.anim.Play("LandDW");
		yield return Coroutine.Wait(60f);
		kanako.Emoticon(Entity.Emoticons.Exclaim, true);
		kanako.LookAt(Entity.Direction.East, false);
		while (IsInstanceValid(kanako.emoticonObj))
		{
			yield return null;
		}
		yield return TextSystem.Routine("PostTramAlt2");
		kanako.collider.Disabled = true;
		// After walking up, Kanako is snapped onto the player's exact position and the player is
		// hidden, because the hug animation draws both characters.
		yield return kanako.WaitAutoMove(Player.entity.GlobalPosition + Vector2.Right * 20f, 1.5f, Entity.Animations.Walk, Entity.Animations.Idle, Entity.Direction.None, true);
		kanako.GlobalPosition = Player.entity.GlobalPosition;
		kanako.ShakeAnimChange("ColeHugAlt");
		// `Advance(0)` applies the new animation's first pose at once, so no frame shows the
		// hidden player without the hug.
		kanako.anim.Advance(0.0);
		Player.entity.Visible = false;
		yield return Coroutine.Wait(100f);
		yield return TextSystem.Routine("PostTramAlt3");
		Player.entity.Visible = true;
		Player.entity.LookAt(Entity.Direction.East, false);
		// The call is deferred so the reset pose is applied after this frame's processing, once
		// the player is visible again.
		kanako.anim.CallDeferred(AnimationMixer.MethodName.Advance, 0);
		yield return kanako.WaitAutoMove(axis.GlobalPosition + Vector2.Down * 20f, 1.5f, Entity.Animations.Walk, Entity.Animations.Idle, Entity.Direction.North, true);
		yield return Coroutine.Wait(30f);
		yield return TextSystem.Routine("PostTramAlt4");
		kanako.anim.Play("NorthWalkDW");
		Audio.PlaySound("snd_wing_ch1.wav");
		axis.Shake(60f);
		// `Common.Move` is yielded so the step back finishes before the idle poses are set.
		yield return Common.Move(kanako, kanako.GlobalPosition + Vector2.Down * 20f, 60f, false, null, false);
		kanako.anim.Play("NorthIdleDW");
		axis.ShakeAnimChange("SouthIdleDW");
		yield return Coroutine.Wait(60f);
		yield return TextSystem.Routine("PostTramAlt5");
		// Both counters go up by one on each run of this scene.
		SaveFile.current.values[SaveFile.kanakoAngry]++;
		SaveFile.current.values[SaveFile.kanakoCounter]++;
		SaveFile.AddFlag(SaveFile.Flags.AxisTrashEvent);
		SaveFile.AddFlag(SaveFile.Flags.AxisTrashPuzzleTalk);
		SaveFile.AddFlag(SaveFile.Flags.AxisHandGet);
		SaveFile.AddFlag(SaveFile.Flags.TramEvent);
		SaveFile.AddFlag(SaveFile.Flags.TramAltD2);
		Player.instance.ResetFollowStep();
		Player.entity.LookAt(Entity.Direction.South, false);
		// Progress is set directly to 21, not incremented.
		SaveFile.current.values[SaveFile.gameProgress] = 21;
	}
}
