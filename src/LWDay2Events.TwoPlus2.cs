/*
 * Plays a scripted cutscene as an iterator. Each `yield return null` hands control back until the
 * next resume, so every pause is a loop that waits on one of these: a frame counter, a movement,
 * an open text box or a camera transition. The scene drives this class's `entities` and `nodes`
 * arrays by index and shows dialogue through TextSystem. It branches on save flags and on the last
 * prompt answer, then loads two more rooms and carries on in each. Along the way it adjusts a save
 * counter and removes and re-adds save flags.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class LWDay2Events : Node2D
{
	#region DAY 2 FUNCTIONALITY (KEEP SEPARATE plz)
	/// <summary>
	/// Timed waits add Main.deltaTime each frame and compare it with counts such as 30, 60 or 80,
	/// so every pause is measured in the units deltaTime accumulates.
	/// </summary>
	public IEnumerator<object> TwoPlus2()
	{
		Party.LookAt(Entity.Direction.South);
		// Waiting on `c.done` lets the pan finish before the first text appears; `c` is reused
		// later for the door sound.
		Coroutine c = Coroutine.Start(CameraController.Pan(entities[3].GlobalPosition, 0.5f, true, 400));
		while (!c.done) yield return null;
		string txt = "MelodyDay2-1";
		TextSystem.GetText(txt);
		while (TextSystem.instance.Visible) yield return null;
		// The collider is turned off so nothing blocks the walk toward entities[3].
		entities[4].collider.Disabled = true;
		// The target keeps its own X and takes entities[3]'s Y, so the walk is a straight vertical
		// line.
		entities[4].DoAutoMove(new Vector2(entities[4].GlobalPosition.X, entities[3].GlobalPosition.Y), 1f, Entity.Animations.Walk, Entity.Animations.Idle);
		txt = "MelodyDay2-2";
		// This text opens while the walk runs; the loop below waits on the movement, not the text,
		// and any box still open is then closed.
		TextSystem.GetText(txt);
		while (entities[4].moving != null) yield return null;
		if (TextSystem.instance.Visible)
			TextSystem.End();
		Audio.music.Stop(); //Stop the music
		Audio.PlaySound("snd_bump_ch1.wav");
		entities[4].Shake(10, 1);
		entities[3].Shake(10, 1);
		float t = 0;
		while (t < 60)
		{
			t += Main.deltaTime;
			yield return null;
		}
		entities[3].LookAt(Vector2.Left);
		txt = "MelodyDay2-3";
		TextSystem.GetText(txt);
		while (TextSystem.instance.Visible)
			yield return null;
		Audio.PlaySound("snd_noise.wav");
		entities[4].LookAt(Vector2.Right);
		t = 0;
		while (t < 10)
		{
			t += Main.deltaTime;
			yield return null;
		}
		entities[4].anim.Play("Push");
		entities[3].anim.Play("Push1");
		entities[5].anim.Play("Surprise");
		entities[6].anim.Play("Surprise");
		Audio.PlaySound("snd_grab.wav", 1f, 1f, false);
		CameraController.Shake();
		t = 0;
		float dura = 15f;
		// The lerp factor t/dura goes from 0 to 1 over 15 units; with `<=`, the last frame may run
		// with t slightly above dura, e.g. 15.5 gives 1.03.
		while (t <= dura)
		{
			// Offsets are from startPos, not the current position: entities[3] slides 30 right,
			// [5] by (8,10) and [6] by (8,-8).
			entities[3].GlobalPosition = entities[3].startPos.Lerp(entities[3].startPos + Vector2.Right * 30, t/dura);
			entities[5].GlobalPosition = entities[5].startPos.Lerp(entities[5].startPos + new Vector2(8, 10), t/dura);
			entities[6].GlobalPosition = entities[6].startPos.Lerp(entities[6].startPos + new Vector2(8, -8), t/dura);
			t += Main.deltaTime;
			yield return null;
		}
		Audio.PlaySound("snd_hurt1.wav", 1f, 1f, false);
		entities[3].anim.Play("Push2");
		// `dura` is reused here as a plain frame counter.
		dura = 0;
		while (dura < 80)
		{
			dura += Main.deltaTime;
			yield return null;
		}
		entities[3].anim.Play("Push3");
		entities[4].UpdateAnim(true);
		Room.current.DoMusic(4);
		txt = "MelodyDay2-4";
		TextSystem.GetText(txt);
		while (TextSystem.instance.Visible)
			yield return null;
		// The pan is started but not awaited, so it runs alongside the walks below.
		Coroutine.Start(CameraController.Pan(CameraController.instance.GlobalPosition + Vector2.Up * 30f, 0.25f, true, 400));
		// The two-point path goes sideways to the node's X first, then to the node, making an
		// L-shaped walk; the follower does the same toward nodes[6].
		Player.entity.DoAutoMove(new Vector2[] { new Vector2(nodes[7].GlobalPosition.X, Player.entity.GlobalPosition.Y), nodes[7].GlobalPosition }, 1.2f, Entity.Animations.Walk, Entity.Animations.Idle);
		Player.instance.followers[0].DoAutoMove(new Vector2[] { new Vector2(nodes[6].GlobalPosition.X, Player.instance.followers[0].GlobalPosition.Y), nodes[6].GlobalPosition }, 1.2f, Entity.Animations.Walk, Entity.Animations.Idle);
		entities[7].DoAutoAlign(nodes[8].GlobalPosition, 0.75f, Entity.Animations.Walk, Entity.Animations.Idle, Entity.AlignDir.Horizontal);
		entities[7].collider.Disabled = true;
		while (!Party.IsStopped())
			yield return null;
		entities[4].LookAt(Vector2.Up);
		txt = "MelodyDay2-5";
		TextSystem.GetText(txt);
		while (TextSystem.instance.Visible)
			yield return null;

		// The choice branch runs only without this flag; `lastPrompt` holds the answer from the
		// text just shown, with 0 as the first option.
		if (!SaveFile.HasFlag(SaveFile.Flags.KanaViolentCh1))
		{
			if (TextSystem.lastPrompt == 0)
			{
				Player.entity.DoAutoAlign(Player.instance.followers[0].GlobalPosition + Vector2.Down * 15f, 1, Entity.Animations.Walk, Entity.Animations.Idle);
				// `dirAtEnd` is set right after DoAutoAlign, which relies on `moving` being
				// assigned by that call.
				Player.entity.moving.dirAtEnd = Entity.Direction.South;
				while (Player.entity.moving != null) yield return null;
				t = 0;
				while (t < 30)
				{
					t += Main.deltaTime;
					yield return null;
				}
				txt = "MelodyDay2-5A";
				TextSystem.GetText(txt);
				while (TextSystem.instance.Visible)
					yield return null;

				// Worked values: the first answer moves the counter by -2 with WeirdStart or +1
				// without; the second answer adds 3 only with WeirdStart.
				if (SaveFile.HasFlag(SaveFile.Flags.WeirdStart))
					SaveFile.current.values[SaveFile.kanakoCounter] -= 2;
				else
					SaveFile.current.values[SaveFile.kanakoCounter] += 1;
			}
			else
			{
				txt = "MelodyDay2-5B";
				TextSystem.GetText(txt);
				while (TextSystem.instance.Visible)
					yield return null;
				if (SaveFile.HasFlag(SaveFile.Flags.WeirdStart))
					SaveFile.current.values[SaveFile.kanakoCounter] += 3;
			}
		}

		entities[4].ShakeAnimChange("ReadyJump", 10, 1, "snd_wing_ch1.wav");
		t = 0;
		while (t < 50)
		{
			t += Main.deltaTime;
			yield return null;
		}
		Audio.music.Stop();
		CameraController.instance.cover2.Modulate = Main.colorBlack;
		CameraController.instance.cover2.Visible = true;
		// Three sprites start hidden, are parented to the camera and sit 16 above the player, the
		// follower and entities[4].
		Sprite2D[] stars = new Sprite2D[3];
		for (int i = 0; i < 3; i++)
		{
			stars[i] = new Sprite2D()
			{
				Texture = GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/Soul.tres"),
				Visible = false,
				ZIndex = 4000
			};
			CameraController.instance.AddChild(stars[i]);
			switch (i)
			{
				case 0:
				stars[i].Modulate = Main.colorYellow;
				stars[i].GlobalPosition = Vector2.Up * 16f + Player.entity.GlobalPosition;
				break;
				case 1:
				stars[i].FlipV = true;
				stars[i].GlobalPosition = Vector2.Up * 16f + Player.instance.followers[0].GlobalPosition;
				break;
				case 2:
				stars[i].Modulate = Main.colorBlue;
				stars[i].GlobalPosition = Vector2.Up * 16f + entities[4].GlobalPosition;
				break;
			}
		}
		// Toggling from hidden five times gives shown, hidden, shown, hidden, shown, so the
		// sprites end visible.
		for (int j = 0; j < 5; j++)
		{
			Audio.PlaySound("snd_noise.wav");
			for (int i = 0; i < 3; i++)
				stars[i].Visible = !stars[i].Visible;
			t = 0;
			while (t < 10)
			{
				t += Main.deltaTime;
				yield return null;
			}
		}

		// These jumps happen while cover2 is black, so the moves are not seen.
		entities[6].GlobalPosition += new Vector2(10, -20);
		entities[5].GlobalPosition += new Vector2(-20, 10);
		entities[3].GlobalPosition += new Vector2(10, 5);
		Entity j1 = entities[4];
		Entity j2 = entities[7];
		yield return TextSystem.Routine("MelodyDay2-6");
		// The sprites are freed only after the text routine has been yielded.
		for (int i = 0; i < 3; i++)
			stars[i].QueueFree();
		Audio.PlaySound("snd_noise.wav");
		j1.anim.Play("GizmoGrab");
		j2.Visible = false;
		j2.anim.Play("Pushed");
		CameraController.instance.cover2.Visible = false;
		yield return Coroutine.Wait(80);
		for (int i = 0; i < 2; i++)
		{
			j1.Shake(20, -1);
			Audio.PlaySound("snd_wing_ch1.wav", 1f, 1f, false);
			yield return Coroutine.Wait(50);
		}
		yield return TextSystem.Routine("MelodyDay2-7");
		Audio.PlaySound("snd_hurt1.wav", 1f, 1f, false);
		j2.Visible = true;
		j1.LookAt(Entity.Direction.West, false);
		j1.anim.Play("Push");
		// Both points come from j1's position at this moment, so j2 slides from 5 to 30 right of
		// j1 over 10 units.
		Vector2[] newPoss = new Vector2[2] { j1.GlobalPosition + Vector2.Right * 5, j1.GlobalPosition + Vector2.Right * 30 };
		dura = 0;
		float tdur = 10f;
		while (dura <= tdur)
		{
			j2.GlobalPosition = newPoss[0].Lerp(newPoss[1], dura / tdur);
			dura += Main.deltaTime;
			yield return null;
		}
		
		j2.ShakeAnimChange("FallLW1", 10, 1);
		newPoss = null;
		j1.anim.Play("SideIdle");

		yield return Coroutine.Wait(30);
		AudioStreamPlayer musicBox = Audio.PlaySound("snd_wild_east_bell.wav");
		// One frame is yielded before polling, so `Playing` is read after the sound has had a
		// frame to start.
		yield return null;
		while (musicBox.Playing)
		{
			yield return null;
		}
		txt = "MelodyDay2-8";
		TextSystem.GetText(txt);
		while (TextSystem.instance.Visible)
			yield return null;
		// The route uses fixed world coordinates: down or up to y -48 at x -865, then right to x
		// -700.
		j1.DoAutoMove(new Vector2[] { new Vector2(-865, j1.GlobalPosition.Y), new Vector2(-865, -48), new Vector2(-700, -48) }, 1f, Entity.Animations.Walk, Entity.Animations.Idle);

		while (j1.moving != null)
		{
			// Each frame the party turns to follow the walking entity.
			Party.LookAt(entities[4].GlobalPosition);
			yield return null;
		}

		if (SaveFile.HasFlag(SaveFile.Flags.KanaViolentCh1))
		{
			yield return TextSystem.Routine("MelodyDay2Angry2");
		}

		Party.LookAt(Entity.Direction.West);
		entities[6].DoAutoMove(entities[6].startPos, 0.5f, Entity.Animations.Walk, Entity.Animations.Idle);
		// `dirAtEnd` needs the `moving` object that DoAutoMove just created.
		entities[6].moving.dirAtEnd = Entity.Direction.East;
		entities[5].DoAutoMove(entities[5].startPos, 0.5f, Entity.Animations.Walk, Entity.Animations.Idle);
		entities[5].moving.dirAtEnd = Entity.Direction.East;
		Coroutine.Start(CameraController.Pan(CameraController.instance.GlobalPosition + Vector2.Down * 30f, 0.5f, true, 400));
		Player.instance.followers[0].DoAutoAlign(entities[3].GlobalPosition + new Vector2(-45, -15), 0.5f, Entity.Animations.Walk, Entity.Animations.Idle);
		while (Player.instance.followers[0].moving != null) yield return null;
		
		Party.LookAt(entities[3].GlobalPosition);
		// The animation state is reset to Idle after the earlier push and surprise animations.
		entities[3].currentAnim = Entity.Animations.Idle;
		entities[5].currentAnim = Entity.Animations.Idle;
		entities[6].currentAnim = Entity.Animations.Idle;

		txt = "MelodyDay2-9";
		TextSystem.GetText(txt);
		while (TextSystem.instance.Visible)
			yield return null;
		CameraController.Transition(Main.colorBlack, 60);
		while (!CameraController.transitionRoutine.done) yield return null;
		// The door sound plays only after the fade to black is complete.
		c = Coroutine.Start(LWDay1Events.DoorSound());
		while (!c.done) yield return null;
		t = 0;
		while (t < 80)
		{
			t += Main.deltaTime;
			yield return null;
		}
		// The flag is removed before the room loads; the frame yielded after LoadRoom comes before
		// Room.current is used.
		SaveFile.current.flags.Remove(SaveFile.Flags.KanakoEventDay2);
		Room.LoadRoom(Room.IDs.SchoolMain, true);
		yield return null;

		Room.current.GetNode("JuneD2").QueueFree();
		Player.entity.GlobalPosition = new Vector2(-9, -4);
		// The camera is set 75 above the player, so the view starts framed ahead of them.
		CameraController.instance.GlobalPosition = Player.entity.GlobalPosition + Vector2.Up * 75f;
		Player.entity.LookAt(Vector2.Up);
		yield return null;
		Room.current.DoMusic(3);
		CameraController.Transition(Main.colorClearB, 30);
		while (!CameraController.transitionRoutine.done) yield return null;
		txt = "SchoolAfterRecessD2-1";
		TextSystem.GetText(txt);
		// The text opens first, then at least 30 units pass before its close is polled.
		t = 0;
		while (t < 30)
		{
			t += Main.deltaTime;
			yield return null;
		}
		while (TextSystem.instance.Visible)
			yield return null;
		CameraController.Transition(Main.colorBlack, 100);
		Audio.ChangeMusic(null, 3f);
		t = 0;
		while (t < 80)
		{
			t += Main.deltaTime;
			yield return null;
		}
		txt = "SchoolAfterRecessD2-2";
		TextSystem.GetText(txt);
		// The loop waits until both the fade started above and the text box have finished.
		while (!CameraController.transitionRoutine.done || TextSystem.instance.Visible)
			yield return null;
		musicBox = Audio.PlaySound("snd_wild_east_bell.wav");
		yield return null;
		// IsInstanceValid also ends the loop if the sound player has been freed.
		while (IsInstanceValid(musicBox) && musicBox.Playing)
			yield return null;
		txt = "SchoolAfterRecessD2-3";
		TextSystem.GetText(txt);
		while (TextSystem.instance.Visible)
			yield return null;
		// The flag is added back before loading the next room.
		SaveFile.AddFlag(SaveFile.Flags.KanakoEventDay2);
		Room.LoadRoom(Room.IDs.WildEastMain, true);
		yield return null;

		CameraController.instance.follow = Player.entity;
		// The position comes through LWDay2Events.instance rather than this object's own `nodes`,
		// after the new room has loaded.
		Party.SetPosition(LWDay2Events.instance.nodes[0].GlobalPosition + Vector2.Down * 20f);
		Party.LookAt(Vector2.Down);
		Room.current.DoMusic(-1);
		yield return null;
		// The player walks 70 down during a 150-unit fade-in; the follower starts 40 units later
		// and walks 40.
		Player.entity.DoAutoMove(Player.entity.GlobalPosition + Vector2.Down * 70f, 0.35f, Entity.Animations.Walk, Entity.Animations.Idle);
		CameraController.Transition(Main.colorClearB, 150);
		t = 0;
		while (t < 40)
		{
			t += Main.deltaTime;
			yield return null;
		}
		Follower main = Player.instance.followers[0];
		main.DoAutoMove(Player.instance.followers[0].GlobalPosition + Vector2.Down * 40f, 0.35f, Entity.Animations.Walk, Entity.Animations.Idle);
		while (!CameraController.transitionRoutine.done || !Party.IsStopped()) yield return null;
		t = 0;
		while (t < 30)
		{
			t += Main.deltaTime;
			yield return null;
		}
		txt = "SchoolAfterRecessD2-4";
		TextSystem.GetText(txt);
		while (TextSystem.instance.Visible)
			yield return null;
		// Follow spacing is reset before the closing flag records that the scene has run.
		Player.instance.ResetFollowStep();
		SaveFile.AddFlag(SaveFile.Flags.SchoolRecessDay2);
	}
	#endregion
}
