/*
 * Runs one stage's cutscenes and interactions as coroutine iterators that yield once per frame.
 * Most entry methods start their iterator with Coroutine.Start and store the handle in
 * Main.inEvent; a few use CommonEvents.DoEvent instead. The iterators pace each step by polling
 * TextSystem.instance.Visible, entity moving fields, animation or audio players, or a sum of
 * Main.deltaTime. They share the exported entities, nodes, other and texture arrays, and each
 * event reads its own fixed slots. SaveFile flags and values written by one event decide the
 * branches taken by later events and stop one-time scenes from replaying.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using Godot;

public partial class LWDay1Events : Node2D
{
    /// <summary>
    /// Slots are read by fixed index and each event has its own meaning for them, so reordering
    /// these arrays in the scene changes which entity or node an event moves or frees.
    /// </summary>
    [Export] Entity[] entities;
	[Export] Node2D[] nodes;
	/// <summary>
	/// Slot 0 is cast per event: as AnimationPlayer in ClosetPostDWEvent and LetterEvent, and as
	/// AudioStreamPlayer in MartletHouseCheck, so the scene this node sits in decides which cast
	/// fits.
	/// </summary>
	[Export] Node[] other;
	[Export] Texture2D[] texture;
	/// <summary>
	/// Set in _EnterTree so the static ClosetPostDWEvent can read this node's exported arrays; it
	/// holds whichever instance entered the tree most recently.
	/// </summary>
	static LWDay1Events instance;

	public override void _EnterTree()
    {
        instance = this;
    }

	/// <summary>
	/// Static, and it never assigns Main.inEvent, so the caller must start it; its node lookups go
	/// through instance, so _EnterTree must already have run.
	/// </summary>
	public static IEnumerator ClosetPostDWEvent()
    {
		// Game progress and NightTime are written before the first yield, so they are in place
		// from the first frame of the scene.
		SaveFile.current.values[SaveFile.gameProgress] = 10;
		SaveFile.AddFlag(SaveFile.Flags.NightTime);
		Party.SetPosition(new Vector2[] { instance.nodes[0].GlobalPosition, instance.nodes[1].GlobalPosition });
		// The cover is raised to ZIndex 100 for this scene and is not reset before the routine
		// ends.
		CameraController.instance.cover.ZIndex = 100;
		TextSystem.GetText("ReturnToLW1-1"); 
		while (TextSystem.instance.Visible) yield return null;
		AnimationPlayer player = instance.other[0] as AnimationPlayer;
		player.Play("Sounds");
		yield return null; // wait till next frame for the player to start playing
		while (player.IsPlaying()) yield return null;
		TextSystem.GetText("ReturnToLW1-2"); 
		while (TextSystem.instance.Visible) yield return null;
		// Each wait loop yields first and then adds Main.deltaTime, so a 20-unit wait lasts at
		// least one frame and ends on the first frame where the sum reaches 20; with a delta of 1
		// per frame that is 20 frames.
		float timer = 0f;
		while (timer < 20f)
        {
			yield return null;
			timer += Main.deltaTime;
        }
		Audio.PlaySound("snd_noise.wav");
		CameraController.Transition(Main.colorClear); 
		timer = 0f;
		while (timer < 60f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		TextSystem.GetText("ReturnToLW1-3"); 
		while (TextSystem.instance.Visible) yield return null;
		timer = 0f;
		while (timer < 60f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		Audio.PlaySound("snd_wing_ch1.wav");
		Player.instance.followers[0].anim.Play("Kneel5");
		Player.instance.followers[0].Shake();
		Player.entity.LookAt(Player.instance.followers[0].GlobalPosition);
		timer = 0f;
		while (timer < 60f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		TextSystem.GetText("ReturnToLW1-4"); 
		while (TextSystem.instance.Visible) yield return null;
		timer = 0f;
		while (timer < 60f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		Player.instance.followers[0].Shake();
		Player.instance.followers[0].anim.Play("SouthIdle");
		timer = 0f;
		while (timer < 60f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		// The extra phone dialogue and its 60-unit pause play only when KanakoPhoneEvent was set
		// earlier; otherwise the scene goes straight on to the noise and PhoneCheck animation.
		if (SaveFile.HasFlag(SaveFile.Flags.KanakoPhoneEvent))
        {
			TextSystem.GetText("ReturnToLW1-Phone");
			while (TextSystem.instance.Visible) yield return null;
			timer = 0f;
			while (timer < 60f)
			{
				yield return null;
				timer += Main.deltaTime;
			}
		}
		Audio.PlaySound("snd_noise.wav");
		Player.instance.followers[0].anim.Play("PhoneCheck");
		timer = 0f;
		while (timer < 60f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		Player.instance.followers[0].anim.Play("SurpriseLW");
		Player.instance.followers[0].Shake();
		TextSystem.GetText("ReturnToLW1-5");
		while (TextSystem.instance.Visible) yield return null;
		// The two key items are removed only after the final dialogue closes, so they stay in the
		// inventory for the whole scene.
		Player.entity.LookAt(Vector2.Down);
		Player.instance.ResetFollowStep();
		Items.RemoveItem(Items.IDs.FoxKey, Items.Type.Key, false);
		Items.RemoveItem(Items.IDs.FakeCoin, Items.Type.Key, false);
	}

	/// <summary>
	/// Only starts the iterator and records its handle in Main.inEvent, the same pattern as the
	/// other entry methods.
	/// </summary>
	public void TrapdoorCheck()
    {
		Main.inEvent = Coroutine.Start(TrapdoorEvent());
    }

	IEnumerator TrapdoorEvent()
    {
		// MagicDoorActive is cleared before the prompt, whichever answer is picked.
		SaveFile.current.flags.Remove(SaveFile.Flags.MagicDoorActive);

		TextSystem.GetText("LWD1Trapdoor1");
		while (TextSystem.instance.Visible) yield return null;
		// Prompt answer 0 opens the trapdoor; any other answer ends the event with only the flag
		// removed and the texture unchanged.
		if (TextSystem.lastPrompt == 0)
        {
			(nodes[2] as Sprite2D).Texture = texture[0]; // first texture is the trapdoor open
			// Passes two party start positions from nodes[3] and nodes[4], the DarkPrisonRight
			// room, two destination points and further arguments; the handle is polled until done
			// so the follow-up text plays only after the transition.
			Coroutine darkCoroutine = Coroutine.Start(DarkWorldTransition.DarkWorldTransitionRoutine(new Vector2[] { nodes[3].GlobalPosition, nodes[4].GlobalPosition }, Room.IDs.DarkPrisonRight, new Vector2[] { new Vector2(248, -184), new Vector2(312, -184) }, new Vector2(-72, -40), false, true, 0));
			while (!darkCoroutine.done) yield return null;
			TextSystem.GetText("LWD1Trapdoor2");
			while (TextSystem.instance.Visible) yield return null;
			SaveFile.current.values[SaveFile.gameProgress] = 11; // entered dark world values
		}

	}

	public void MainSchoolDoor()
	{
		Main.inEvent = Coroutine.Start(MainSDoor());
	}

	IEnumerator MainSDoor()
	{
		// The first check plays the locked sound, waits 40 units, shows SchoolLocked and sets
		// SchoolCheckedLock; every later check takes the else branch and shows SchoolLocked2 only.
		if (!SaveFile.HasFlag(SaveFile.Flags.SchoolCheckedLock))
		{
			Audio.PlaySound("snd_locked_door.wav");
			for (float waited = 0; waited < 40f; waited += Main.deltaTime) yield return null;
			TextSystem.GetText("SchoolLocked");
			while (TextSystem.instance.Visible) yield return null;
			SaveFile.AddFlag(SaveFile.Flags.SchoolCheckedLock);
		}
		else
		{
			TextSystem.GetText("SchoolLocked2");
			while (TextSystem.instance.Visible) yield return null;
		}
	}

	public void MartHouse()
    {
		Main.inEvent = Coroutine.Start(MartletHouseCheck());
    }

	IEnumerator MartletHouseCheck()
    {
		// Once MartletHouseCheckD1 is set only the short text shows; the flag is added near the
		// end of the long branch, so the long scene plays once.
		if (SaveFile.HasFlag(SaveFile.Flags.MartletHouseCheckD1))
        {
			TextSystem.GetText("MartHouseCheckD1-3");
			while (TextSystem.instance.Visible) yield return null;
        } 
		else
        {
			Party.MoveTo(new Vector2[] { nodes[0].GlobalPosition, nodes[1].GlobalPosition }, 0.75f, true, Entity.Direction.North);
			// One frame is yielded after MoveTo before Party.IsStopped is polled, giving the
			// movement a frame to begin.
			yield return null;
			while (!Party.IsStopped()) yield return null;
			TextSystem.GetText("MartHouseCheckD1-1");
			while (TextSystem.instance.Visible) yield return null;

			float timer = 0;
			while (timer < 40)
            {
				yield return null;
				timer += Main.deltaTime;
            }
			Player.instance.followers[0].Emoticon(Entity.Emoticons.Exclaim);
			Player.entity.LookAt(Vector2.Right);
			// The ringing sound is set to loop forward up to sample 42500 and played through
			// other[0], so it keeps ringing across the waits below until a branch stops it.
			AudioStreamPlayer player = other[0] as AudioStreamPlayer;
			AudioStreamWav file = GD.Load<AudioStreamWav>("res://Audio/Sounds/snd_phone.wav");
			file.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
			file.LoopEnd = 42500;
			player.Stream = file;
			player.Play();
			timer = 0;
			while (timer < 60)
			{
				yield return null;
				timer += Main.deltaTime;
			}
			Audio.PlaySound("snd_noise.wav");
			Player.instance.followers[0].anim.Play("PhoneCheck");
			timer = 0;
			while (timer < 60)
			{
				yield return null;
				timer += Main.deltaTime;
			}

			Player.instance.followers[0].anim.Play("SurpriseLW");
			Player.instance.followers[0].Shake();
			TextSystem.GetText("MartHouseCheckD1-2");
			while (TextSystem.instance.Visible) yield return null;
			// Answer 0 waits 20 units, stops the ring, plays PhoneAnswer and adds one to
			// kanakoCounter; any other answer sets IgnoredCerobaCallD1, which CerobaFirstShop
			// later reads to choose its dialogue.
			if (TextSystem.lastPrompt == 0)
            {
				timer = 0;
				while (timer < 20)
                {
					yield return null;
					timer += Main.deltaTime;
                }
				player.Stop();
				Player.instance.followers[0].anim.Play("PhoneAnswer");
				SaveFile.current.values[SaveFile.kanakoCounter]++;
				TextSystem.GetText("MartHouseCheckD1-2A");
            } else
            {
				SaveFile.AddFlag(SaveFile.Flags.IgnoredCerobaCallD1);
				// Looping is turned off on the stream that is still playing, so the current ring
				// finishes on its own, and the next loop waits for player.Playing to become false.
				file.LoopMode = AudioStreamWav.LoopModeEnum.Disabled;
				while (player.Playing) yield return null;
				timer = 0;
				while (timer < 30)
				{
					yield return null;
					timer += Main.deltaTime;
				}
				Player.instance.followers[0].anim.Play("SouthIdle");
				TextSystem.GetText("MartHouseCheckD1-2B");
			}
			// Set before waiting on the text that either branch started, so the flag is recorded
			// whichever answer was given.
			SaveFile.AddFlag(SaveFile.Flags.MartletHouseCheckD1);
			while (TextSystem.instance.Visible) yield return null;
        }
	}

	public void CerobaFirstEvent()
    {
		Main.inEvent = Coroutine.Start(CerobaFirstShop());
    }

	IEnumerator CerobaFirstShop()
    {
		// The first pan is not awaited; the same variable is reused for the closing pan, which is
		// awaited before the camera follows the player again.
		Coroutine pan = Coroutine.Start(CameraController.Pan(new Vector2(-40, -90), 0.25f));
		// dirAtEnd is set on the moving object that DoAutoAlign has just created, so this order
		// must be kept; the follower's DoAutoMove and dirAtEnd below follow the same rule.
		Player.entity.DoAutoAlign(nodes[2].GlobalPosition, 0.7f);
		Player.entity.moving.dirAtEnd = Entity.Direction.North;
		for (float t = 0; t < 30; t += Main.deltaTime) yield return null;
		Player.instance.followers[0].DoAutoMove(new Vector2[] { nodes[3].GlobalPosition, nodes[4].GlobalPosition, nodes[5].GlobalPosition }, 0.7f);
		Player.instance.followers[0].moving.dirAtEnd = Entity.Direction.North;
		while (!Party.IsStopped()) yield return null;
		if (SaveFile.HasFlag(SaveFile.Flags.IgnoredCerobaCallD1))
        {
			TextSystem.GetText("IgnoredRobaCallD1");
			while (TextSystem.instance.Visible) yield return null;
		}
		else
        {
			TextSystem.GetText("CerobaBeforeDinner");
			while (TextSystem.instance.Visible) yield return null;
		}
		// entities[0] is freed only after its moving field returns to null, so its walk to
		// nodes[1] completes before it is removed.
		entities[0].DoAutoMove(new Vector2[] { nodes[0].GlobalPosition, nodes[1].GlobalPosition }, 1.2f);
		while (entities[0].moving != null) yield return null;
		entities[0].QueueFree();
		TextSystem.GetText("CerobaBeforeDinner2");
		while (TextSystem.instance.Visible) yield return null;
		SaveFile.AddFlag(SaveFile.Flags.FirstKetsuShopEvent);
		pan = Coroutine.Start(CameraController.Pan(new Vector2(-40, -40), 0.5f));
		while (!pan.done) yield return null;
		// Camera following and follower stepping are restored only after the scripted movement and
		// pans are over.
		CameraController.instance.follow = Player.entity;
		Player.instance.ResetFollowStep();
	}

	public void KanakoRoomDiscussion()
    {
		Main.inEvent = Coroutine.Start(KanakoRoomTalk());
    }

	IEnumerator KanakoRoomTalk()
	{
		// Music fades out for the talk; Room.current.DoMusic at the end restores the room's music.
		Audio.ChangeMusic(null, 5);
		Player.entity.DoAutoAlign(nodes[16].GlobalPosition, 0.7f);
		Player.entity.moving.dirAtEnd = Entity.Direction.East;
		float timer = 0f;
		while (timer < 30f)
        {
			yield return null;
			timer += Main.deltaTime;
        }
		Player.instance.followers[0].DoAutoMove(new Vector2[] { nodes[13].GlobalPosition, nodes[14].GlobalPosition, nodes[15].GlobalPosition }, 0.7f);
		Player.instance.followers[0].moving.dirAtEnd = Entity.Direction.West;
		while (!Party.IsStopped()) yield return null;
		timer = 0f;
		while (timer < 30f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		// The Routine is yielded directly instead of polling Visible. KanaViolentCh1 chooses the
		// dialogue variant, and only in that variant does answer 0 subtract 5 from kanakoAngry.
		yield return TextSystem.Routine(SaveFile.HasFlag(SaveFile.Flags.KanaViolentCh1) ? "KanakoDiscussDay1Weird" : "KanakoDiscussDay1");
		if (SaveFile.HasFlag(SaveFile.Flags.KanaViolentCh1) && TextSystem.lastPrompt == 0) SaveFile.current.values[SaveFile.kanakoAngry] -= 5;
		timer = 0f;
		while (timer < 60)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		Party.LookAt(Vector2.Down);
		TextSystem.GetText("KanakoDiscussDay1-3");
		while (TextSystem.instance.Visible) yield return null;
		Player.instance.ResetFollowStep();
		Room.current.DoMusic();
	}

	public void KetsukaneDinner()
    {
		Main.inEvent = Coroutine.Start(KetsuDinner());
    }

	IEnumerator KetsuDinner()
    {
		// Order in diners matters: 0 is the player, 1 the follower, 2 and 3 the two family members.
		Entity[] diners = new Entity[] { Player.entity, Player.instance.followers[0], entities[1], entities[2] };
		entities[1].LookAt(Vector2.Right);
		TextSystem.GetText("KetsuDinnerDay1-1");
		while (TextSystem.instance.Visible) yield return null;
		entities[1].DoAutoAlign(nodes[12].GlobalPosition, 1f); // stand by the table
		entities[1].moving.dirAtEnd = Entity.Direction.East;
		// The collider is disabled before the walk to the table and is not re-enabled in this
		// routine.
		entities[1].collider.Disabled = true;
		float timer = 0f;
		while (timer < 30f)
        {
			yield return null;
			timer += Main.deltaTime;
        }
		Player.entity.DoAutoAlign(nodes[10].GlobalPosition, 0.75f);
		Player.entity.moving.dirAtEnd = Entity.Direction.South;
		timer = 0f;
		while (timer < 30f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		Player.instance.followers[0].DoAutoAlign(nodes[11].GlobalPosition, 0.75f);
		Player.instance.followers[0].moving.dirAtEnd = Entity.Direction.South;
		while (!Party.IsStopped()) yield return null;
		timer = 0f;
		while (timer < 30f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		// Seats diners 0, 1 and 2 in turn, 30 units apart, each with a sound and shake; diner 0
		// with the Hat mod gets SouthSitHat and the others switch currentAnim to Sit. Diner 3 is
		// not seated here.
		for (int i = 0; i < 3; i++)
        {
			Audio.PlaySound("snd_wing_ch1.wav");
			if (i == 0 && diners[i].animMod == Entity.AnimMods.Hat) diners[i].anim.Play("SouthSitHat");
			else diners[i].currentAnim = Entity.Animations.Sit;
			diners[i].Shake();
			timer = 0f;
			while (timer < 30f)
			{
				yield return null;
				timer += Main.deltaTime;
			}
		}
		timer = 0f;
		while (timer < 30f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		// Indices 1 to 3 play SitEat; diner 0 is left out of every SitEat loop.
		for (int i = 1; i < 4; i++) diners[i].anim.Play("SitEat");
		timer = 0f;
		while (timer < 100f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		// overridePlayer is set to false before each dinner dialogue rather than once, so every
		// GetText in this scene starts with it cleared.
		TextSystem.overridePlayer = false;
		TextSystem.GetText("KetsuDinnerDay1-2");
		while (TextSystem.instance.Visible) yield return null;
		diners[1].anim.Play("SitEat");
		timer = 0f;
		while (timer < 100f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		TextSystem.overridePlayer = false;
		TextSystem.GetText("KetsuDinnerDay1-3");
		while (TextSystem.instance.Visible) yield return null;
		for (int i = 1; i < 4; i++) diners[i].anim.Play("SitEat");
		timer = 0f;
		while (timer < 100f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		// This branch exists only while KetsukaneHeirloom is in lwItems. Answer 0 removes it
		// together with the FoxNecklace armor and sets ReturnedNecklace; any other answer keeps
		// both items, and either way a 60-unit pause follows.
		if (SaveFile.current.lwItems.Contains(Items.IDs.KetsukaneHeirloom))
        {
			TextSystem.GetText("KetsuDinnerDay1-NecklacePrompt");
			// Diner 0 is seated again while the prompt is open, with the same Hat check as the
			// first seating loop.
			if (diners[0].animMod == Entity.AnimMods.Hat) diners[0].anim.Play("SouthSitHat");
			else diners[0].currentAnim = Entity.Animations.Sit;
			while (TextSystem.instance.Visible) yield return null;
			if (TextSystem.lastPrompt == 0)
			{
				TextSystem.overridePlayer = false;
				TextSystem.GetText("KetsuDinnerDay1-Necklace");
				while (TextSystem.instance.Visible) yield return null;
				SaveFile.AddFlag(SaveFile.Flags.ReturnedNecklace);
				SaveFile.current.lwItems.Remove(Items.IDs.KetsukaneHeirloom);
				SaveFile.current.dwArmor.Remove(Items.IDs.FoxNecklace);
			}
			timer = 0f;
			while (timer < 60f)
			{
				yield return null;
				timer += Main.deltaTime;
			}			
		}
		diners[3].anim.Play("SideSit");
		timer = 0f;
		while (timer < 30f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		diners[3].currentAnim = Entity.Animations.Idle;
		diners[3].LookAt(Vector2.Right, true);
		diners[3].Shake();
		Audio.PlaySound("snd_wing_ch1.wav");
		diners[1].anim.Play("SitLook");
		diners[2].anim.Play("SideSit");
		timer = 0f;
		while (timer < 50f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		TextSystem.overridePlayer = false;
		TextSystem.GetText("KetsuDinnerDay1-4");
		while (TextSystem.instance.Visible) yield return null;
		// diners[3] starts walking and is not waited on; the scene carries on with diners[2] while
		// it walks.
		diners[3].DoAutoMove(new Vector2[] { nodes[8].GlobalPosition, nodes[9].GlobalPosition }, 1f);
		timer = 0f;
		while (timer < 30f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		diners[2].Shake();
		diners[2].currentAnim = Entity.Animations.Idle;
		Audio.PlaySound("snd_wing_ch1.wav");
		diners[3].collider.Disabled = true;
		timer = 0f;
		while (timer < 30f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		// The first waypoint keeps diners[2]'s X and takes nodes[8]'s Y, so it moves vertically
		// first and then sideways; from (100, 50) with nodes[8] at (140, 80) it goes to (100, 80)
		// and then to (140, 80).
		diners[2].DoAutoMove(new Vector2[] { new Vector2(diners[2].GlobalPosition.X, nodes[8].GlobalPosition.Y), nodes[8].GlobalPosition }, 1f);
		while (diners[2].moving != null) yield return null;
		timer = 0f;
		while (timer < 30f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		diners[2].LookAt(Vector2.Right);
		timer = 0f;
		while (timer < 30f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		TextSystem.overridePlayer = false;
		TextSystem.GetText("KetsuDinnerDay1-5");
		while (TextSystem.instance.Visible) yield return null;
		diners[2].DoAutoMove(nodes[9].GlobalPosition, 1f);
		while (diners[2].moving != null) yield return null;
		Audio.PlaySound("snd_dooropen_ch1.wav");
		timer = 0f;
		while (timer < 40)
        {
			yield return null;
			timer += Main.deltaTime;
        }
		Audio.PlaySound("snd_doorclose_ch1.wav");
		// Both family members are freed after the door sounds, but diners still holds them, so
		// indices 2 and 3 must not be touched after this point.
		diners[2].QueueFree();
		diners[3].QueueFree();
		timer = 0f;
		while (timer < 60)
        {
			yield return null;
			timer += Main.deltaTime;
        }
		// Only indices 0 and 1, the player and follower, are stood up again, one after the other,
		// 30 units apart.
		for (int i = 0; i < 2; i++)
        {
			diners[i].currentAnim = Entity.Animations.Idle;
			diners[i].UpdateAnim(true);
			diners[i].Shake();
			Audio.PlaySound("snd_wing_ch1.wav");
			timer = 0f;
			while (timer < 30f)
			{
				yield return null;
				timer += Main.deltaTime;
			}
		}
		timer = 0f;
		while (timer < 30f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		TextSystem.overridePlayer = false;
		TextSystem.GetText("KetsuDinnerDay1-6");
		while (TextSystem.instance.Visible) yield return null;
		Player.instance.ResetFollowStep();
		// Once dinner ends, nodes[6] is made active and nodes[7] inactive.
		Main.SetActive(nodes[6], true);
		Main.SetActive(nodes[7], false);
	}

	public void LeftKetsukane()
    {
		Main.inEvent = Coroutine.Start(LeftKetsuDinner());
    }

	IEnumerator LeftKetsuDinner()
    {
		Party.LookAt(Vector2.Down);
		// The player steps 30 units down at speed 0.5, and the dialogue waits until that move has
		// finished.
		Player.entity.DoAutoMove(Player.entity.GlobalPosition + Vector2.Down * 30, 0.5f);
		while (Player.entity.moving != null) yield return null;
		float timer = 0f;
		while (timer < 30f)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		Player.entity.LookAt(Vector2.Up);
		TextSystem.GetText(SaveFile.HasFlag(SaveFile.Flags.KanaViolentCh1) ? "PostKetsuDinnerD1Weird" : "PostKetsuDinnerD1");
		while (TextSystem.instance.Visible) yield return null;
		Player.instance.followers[0].LookAt(Vector2.Up);
		Audio.PlaySound("snd_dooropen_ch1.wav");
		timer = 0f;
		while (timer < 40)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		Audio.PlaySound("snd_doorclose_ch1.wav");
		// The follower is taken out of the party only after both door sounds, so it leaves while
		// the door is heard.
		Party.Remove(1, true);
		timer = 0f;
		while (timer < 40)
        {
			yield return null;
			timer += Main.deltaTime;
        }
		Player.entity.LookAt(Vector2.Down);
		// nodes[4] is moved to a fixed local position once the follower has left.
		nodes[4].Position = new Vector2(1106, -64);
	}

	public void MartLetter()
    {
		Main.inEvent = Coroutine.Start(LetterEvent());
    }

	IEnumerator LetterEvent()
	{
		// currentDay and RedLetter are set before any yield; BoardEvent later reads currentDay to
		// choose which bulletin letter to show.
		SaveFile.current.values[SaveFile.currentDay] = 1;
		SaveFile.current.lwItems.Add(Items.IDs.RedLetter);
		AnimationPlayer player = (AnimationPlayer)other[0];
		CameraController cam = CameraController.instance;
		// PlaySound returns the player it starts, so the Reverb bus is set on that player.
		Audio.PlaySound("snd_door_close.wav").Bus = "Reverb";
		cam.autoMove = nodes[1].GlobalPosition;
		yield return null;
		player.Play("Sounds");
		while (player.IsPlaying()) yield return null;
		Audio.PlaySound("snd_vacuum.wav");
		// Over 100 units lerpFrom moves from its start toward the current lerpTo by time/length;
		// at time 50 it sits halfway, and because the loop stops before time reaches 100 the last
		// write is just short of endPos.
		float time = 0f;
		float length = 100f;
		Vector2 startPos = cam.lerpFrom;
		Vector2 endPos = cam.lerpTo;
		while (time < length) {
			cam.lerpFrom = startPos.Lerp(endPos, time / length);
			yield return null;
			time += Main.deltaTime;
		}
		yield return null;
		Room.current.Modulate = new Color(1, 0.2f, 1.5f);
		nodes[4].FindChild("PlayerDW").Call("Heal");
		yield return CommonEvents.RedBorderFlash(5, 5);
		TextSystem.GetText("MartLetter");
		while (TextSystem.instance.Visible) yield return null;
		Entity.closestItem = null;
		TextSystem.GetText("GetDWLetter");
		while (TextSystem.instance.Visible) yield return null;
		// One frame is yielded after the new target so that cam.transitioning is read only after
		// the move has begun.
		cam.autoMove = new Vector2(148, 0);
		yield return null;
		while (cam.transitioning) yield return null;
		time = 0f;
		while (time < 100f) {
			yield return null;
			time += Main.deltaTime;
		}
		player.Play("Sounds");
		while (player.IsPlaying()) yield return null;
		time = 0f;
		while (time < 100f) {
			yield return null;
			time += Main.deltaTime;
		}
		cam.autoMove = new Vector2(-45, -132);
		yield return null;
		Party.MoveTo(nodes[3].GlobalPosition, 0.5f);
		while (!Party.IsStopped()) yield return null;
		player.Play("Sounds");
		while (player.IsPlaying()) yield return null;
	}

	/// <summary>
	/// Plays the open sound, waits 40 units, then the close sound; Starlo starts it as a separate
	/// coroutine so the sounds run alongside its own steps.
	/// </summary>
	public static IEnumerator DoorSound()
    {
		Audio.PlaySound("snd_dooropen_ch1.wav");
		for (float t = 0; t < 40f; t += Main.deltaTime) yield return null;
		Audio.PlaySound("snd_doorclose_ch1.wav");
	}

	public void MartletTalkHouse()
    {
		Main.inEvent = Coroutine.Start(MartTalk());
    }

	IEnumerator MartTalk() {
		// After GaveLetterMartlet only the post-letter line plays. Otherwise answers 0 and 1 show
		// a reply, answer 2 hands over RedLetter and sets the flag so later talks skip the prompt,
		// and other values do nothing.
		if (SaveFile.HasFlag(SaveFile.Flags.GaveLetterMartlet))
		{
			TextSystem.GetText("MartletTalkDay1-PostLetter");
			while (TextSystem.instance.Visible) yield return null;
		}
		else
		{
			TextSystem.GetText("MartletTalkDay1");
			while (TextSystem.instance.Visible) yield return null;
			switch (TextSystem.lastPrompt)
			{
				case 0:
					TextSystem.GetText("MartletTalkDay1-Okay");
					while (TextSystem.instance.Visible) yield return null;
					break;
				case 1:
					TextSystem.GetText("MartletTalkDay1-Nothing");
					while (TextSystem.instance.Visible) yield return null;
					break;
				case 2:
					TextSystem.GetText("MartletTalkDay1-Letter");
					while (TextSystem.instance.Visible) yield return null;
					SaveFile.current.lwItems.Remove(Items.IDs.RedLetter);
					SaveFile.AddFlag(SaveFile.Flags.GaveLetterMartlet);
					break;
				default:
					break;
			}
        }
    }

	public void EndDay()
    {
		Main.inEvent = Coroutine.Start(DayEnd());
    }

	IEnumerator DayEnd()
    {
		// Without NightTime the bed only shows ColeBedCheck and the routine ends;
		// ClosetPostDWEvent sets NightTime and Day1Dream removes it.
		if (!SaveFile.HasFlag(SaveFile.Flags.NightTime))
        {
			TextSystem.GetText("ColeBedCheck");
			while (TextSystem.instance.Visible) yield return null;
			yield break;
        }
		TextSystem.GetText("SleepConfirm");
		while (TextSystem.instance.Visible) yield return null;
		if (TextSystem.lastPrompt == 0)
        {
			Audio.ChangeMusic(null, 5f);
			CameraController.Transition(Main.colorBlack, 200f, 50);
			while (!CameraController.transitionRoutine.done) yield return null;
			for (float t = 0; t < 100; t += Main.deltaTime) yield return null;
			// Replaces Main.inEvent with the dream routine, passing skipSave false so the save
			// prompt appears at its end.
			Main.inEvent = Coroutine.Start(Day1Dream(false));
        }
		// Runs after the prompt whatever the answer, so declining to sleep still removes FoxKey
		// from dwKey; after starting the dream this routine reaches this step in the same frame.
		SaveFile.current.dwKey.Remove(Items.IDs.FoxKey);
	}

	/// <summary>
	/// Cuts to black with a duration of 0 and starts the dream with skipSave true, so no save
	/// prompt is shown.
	/// </summary>
	public void DreamDay1()
    {
		CameraController.Transition(Main.colorBlack, 0f, 50);
		Main.inEvent = Coroutine.Start(Day1Dream(true));
    }

	IEnumerator Day1Dream(bool skipSave) {
		Audio.ChangeMusic(GD.Load<AudioStream>("res://Audio/Music/ocean.ogg"), 0.5f);
		float time = 0f;
		while (time < 100f) {
			yield return null;
			time += Main.deltaTime;
		}
		TextSystem.GetText("Day2StartFlashback1");
		while (TextSystem.instance.Visible) yield return null;
		time = 0f;
		while (time < 100f)
		{
			yield return null;
			time += Main.deltaTime;
		}
		TextSystem.GetText("Day2StartFlashback2");
		while (TextSystem.instance.Visible) yield return null;
		time = 0f;
		while (time < 100f)
		{
			yield return null;
			time += Main.deltaTime;
		}
		TextSystem.GetText("Day2StartFlashback3");
		while (TextSystem.instance.Visible) yield return null;
		Audio.PlaySound("snd_groundbreak.wav", 1, 0.8f).Bus = "Reverb";
		time = 0f;
		while (time < 100f)
		{
			yield return null;
			time += Main.deltaTime;
		}
		TextSystem.GetText("Day2StartFlashback4");
		Audio.ChangeMusic(null, 3f);
		CameraController.Transition(Main.colorWhite, 200f, 50);
		AudioStreamPlayer cymbal = Audio.PlaySound("mus_cymbal.ogg");
		while (!CameraController.transitionRoutine.done || (IsInstanceValid(cymbal) && cymbal.Playing)) yield return null;
		// The Flashback4 text was never waited on, so it is closed here if still open.
		if (TextSystem.instance.Visible) TextSystem.End();
		Main.SetActive(Room.current.eventPointers[1], true);
		// The fall goes from (860, -433) to 40 units left, (820, -433).
		Vector2 startPos = new Vector2(860, -433);
		Vector2 endPos = startPos + Vector2.Left * 40;
		Player.entity.animMod = Entity.AnimMods.None;
		Player.entity.collider.Disabled = true;
		Player.entity.GlobalPosition = startPos;
		Player.entity.anim.Play("Jumped");
		Room.current.Modulate = Main.colorWhite;
		Player.entity.ZIndex = 10;
		yield return null;
		Player.entity.anim.Stop();
		CameraController.Transition(Main.colorClear, 0f);
		Player.entity.Emoticon(Entity.Emoticons.Exclaim, true);
		// Waits until the emoticon object has been freed rather than for a fixed time.
		while (IsInstanceValid(Player.entity.emoticonObj))
		{
			yield return null;
		}
		Player.entity.Shake(30);
		time = 0f;
		while (time < 30f)
		{
			yield return null;
			time += Main.deltaTime;
		}
		Audio.PlaySound("snd_fall2.wav");
		// The spin runs in its own coroutine while this loop moves the player; the loop uses <= so
		// the last step lands on endPos when time is exactly 90, and Coroutine.Stop ends the spin
		// afterwards.
		Coroutine spin = Coroutine.Start(CommonEvents.SpinEntity(Player.entity, 5, 1));
		time = 0f;
		float length = 90f;
		while (time <= length)
		{
			Player.entity.GlobalPosition = startPos.Lerp(endPos, time / length);
			yield return null;
			time += Main.deltaTime;
		}
		Coroutine.Stop(spin);
		yield return null;
		Player.entity.anim.Play("Jumped");
		Player.entity.Shake();
		Audio.PlaySound("snd_grab.wav");
		yield return null;
		Player.entity.anim.Stop();
		time = 0f;
		while (time < 100f)
		{
			yield return null;
			time += Main.deltaTime;
		}
		Player.entity.Shake(30);
		time = 0f;
		while (time < 30f)
		{
			yield return null;
			time += Main.deltaTime;
		}
		Player.entity.LookAt(Vector2.Up, true);
		Audio.PlaySound("snd_wing_ch1.wav");
		time = 0f;
		while (time < 60f)
		{
			yield return null;
			time += Main.deltaTime;
		}
		// Restores draw order and collision, heals the party, marks Day1End and clears NightTime,
		// which makes DayEnd and ColesLamp take their daytime paths again.
		Player.entity.ZIndex = 0;
		Player.entity.collider.Disabled = false;
		Player.entity.LookAt(Vector2.Down);
		Party.Heal(false);
		SaveFile.AddFlag(SaveFile.Flags.Day1End);
		SaveFile.current.values[SaveFile.currentDay] = 1;
		SaveFile.current.flags.Remove(SaveFile.Flags.NightTime);
		time = 0f;
		while (time < 60f)
		{
			yield return null;
			time += Main.deltaTime;
		}
		// The prompt is added under the camera and the loop waits until that instance has been
		// freed before going on.
		if (!skipSave)
        {
			SavePrompt save = ResourceLoader.Load<PackedScene>("res://Objects/UI/SavePrompt.tscn").Instantiate<SavePrompt>();
			CameraController.instance.AddChild(save);
			save.noMemory = true;
			while (IsInstanceValid(save)) yield return null;
        }
		// angerMoments is reset only after any save prompt has closed.
		SaveFile.current.values[SaveFile.angerMoments] = 0;
	}

	/// <summary>
	/// Runs at once, not as a coroutine. Without NightTime it only shows ColeLampCheck; otherwise a
	/// Light entry in tempFlags means the tint is removed and the entry cleared, while no entry
	/// means the tint is applied and the entry added.
	/// </summary>
	public void ColesLamp()
    {
		if (!SaveFile.HasFlag(SaveFile.Flags.NightTime))
        {
			TextSystem.GetText("ColeLampCheck");
			return;
        }
		Audio.PlaySound("snd_noise.wav");
		if (Room.current.tempFlags.Contains("Light"))
        {
			Room.current.Modulate = Main.colorWhite;
			Room.current.tempFlags.Remove("Light");
        } else
        {
			Room.current.Modulate = new Color(0.5f, 0.4f, 0.6f);
			Room.current.tempFlags.Add("Light");
        }
		// Input is re-enabled only after a toggle; the ColeLampCheck path returns before reaching
		// this.
		Player.instance.canInput = true;
    }

	public void MartletRoof()
    {
		Main.inEvent = Coroutine.Start(MoveMartletRoof());
    }

	IEnumerator MoveMartletRoof()
    {
		Audio.PlaySound("snd_escaped.wav");
		// Fades to black over 15 units and waits for it, so the room swap happens while the screen
		// is covered.
		CameraController.Transition(Main.colorBlack, 15f);
		while (!CameraController.transitionRoutine.done) yield return null;
		yield return null;
		// A frame is yielded on each side of LoadRoom, and the positions below are set on the
		// newly loaded Room.current.
		Room.LoadRoom(Room.IDs.WildEastWest, true);
		yield return null;
		Party.SetPosition(Room.current.eventPointers[2].GlobalPosition);
		Player.instance.ResetFollowStep();
		Party.LookAt(Vector2.Right);
		(Room.current.eventPointers[0] as Parallax2D).ScrollOffset = new Vector2(0, -340);
		Room.current.eventPointers[3].ZIndex = -1;
		// eventPointers[1] is made visible only at night; otherwise it is left as the loaded room
		// has it.
		if (SaveFile.HasFlag(SaveFile.Flags.NightTime))
        {
			Room.current.eventPointers[1].Visible = true;
        }
		for (float t = 0; t < 30; t += Main.deltaTime) yield return null;
		CameraController.Transition(Main.colorClearB, 15f);
		while (!CameraController.transitionRoutine.done) yield return null;
	}

	public void StarloEvent()
    {
		Main.inEvent = Coroutine.Start(Starlo());
    }

	IEnumerator Starlo()
    {
		Party.MoveTo(new Vector2[] { nodes[0].GlobalPosition, nodes[1].GlobalPosition }, 0.75f, true);
		while (!Party.IsStopped()) yield return null;
		float timer = 0f;
		while (timer < 30)
        {
			yield return null;
			timer += Main.deltaTime;
        }
		entities[0].Emoticon(Entity.Emoticons.Exclaim, true);
		timer = 0f;
		while (timer < 60)
		{
			yield return null;
			timer += Main.deltaTime;
		}
		entities[0].LookAt(Vector2.Down);
		entities[0].collider.Disabled = true;
		TextSystem.GetText("Day1StarloEvent");
		while (TextSystem.instance.Visible) yield return null;
		entities[0].DoAutoAlign(nodes[2].GlobalPosition, 1f);
		while (entities[0].moving != null) yield return null;
		// DoorSound is started without keeping the handle or assigning Main.inEvent, so its sounds
		// play while this routine waits 30 units and frees entities[0].
		Coroutine.Start(DoorSound());
		timer = 0f;
		while (timer < 30)
        {
			yield return null;
			timer += Main.deltaTime;
        }
		entities[0].QueueFree();
		SaveFile.AddFlag(SaveFile.Flags.StarloDay1);
		Player.instance.ResetFollowStep();
	}

	public void BellEvent()
    {
		Main.inEvent = Coroutine.Start(RingBell());
    }

	IEnumerator RingBell()
    {
		TextSystem.GetText("BellEvent1");
		while (TextSystem.instance.Visible) yield return null;
		if (TextSystem.lastPrompt == 0)
        {
			(nodes[0] as AnimatedSprite2D).Play("default");
			AudioStreamPlayer player = Audio.PlaySound("snd_wild_east_bell.wav");
			yield return null;
			while (player.Playing) yield return null;
			// Once AnnoyedDecibat is set, ringing only plays the animation and sound. While Bell
			// is absent from tempFlags, a ring adds it and frees nodes[1]; the next ring brings
			// entities[0] down, shows dialogue, sends it back up, sets the flag and frees it.
			if (SaveFile.HasFlag(SaveFile.Flags.AnnoyedDecibat)) yield break;
			if (!Room.current.tempFlags.Contains("Bell"))
            {
				Room.current.tempFlags.Add("Bell");
				nodes[1].QueueFree();
			} else
            {
				Player.entity.LookAt(Vector2.Left);
				Audio.PlaySound("snd_martlet_takeoff.wav");
				Vector2 endPos = nodes[2].GlobalPosition;
				Vector2 startPos = endPos + Vector2.Up * 200;
				float time = 0f;
				float length = 180f;
				while (time < length)
				{
					// SmoothStep eases the descent from 200 units above nodes[2] down to it over
					// 180 units; at time 90 the weight is 0.5, halfway. The return loop feeds 1 -
					// time/length to run the same curve in reverse.
					entities[0].GlobalPosition = startPos.Lerp(endPos, Mathf.SmoothStep(0, 1, time / length));
					yield return null;
					time += Main.deltaTime;
				}
				TextSystem.GetText("BellEvent2");
				while (TextSystem.instance.Visible) yield return null;
				Audio.PlaySound("snd_martlet_takeoff.wav");
				time = 0f;
				length = 180f;
				while (time < length)
				{
					entities[0].GlobalPosition = startPos.Lerp(endPos, Mathf.SmoothStep(0, 1, 1 - time / length));
					yield return null;
					time += Main.deltaTime;
				}
				TextSystem.GetText("BellEvent3");
				while (TextSystem.instance.Visible) yield return null;
				SaveFile.AddFlag(SaveFile.Flags.AnnoyedDecibat);
				entities[0].QueueFree();
			}
        }
    }

	/// <summary>
	/// Hands the routine to CommonEvents.DoEvent with true instead of assigning Main.inEvent here.
	/// </summary>
	void GizmoEvent()
    {
		IEnumerator routine = GizmoEventRoutine();
		CommonEvents.DoEvent(routine, true);
    }

	IEnumerator GizmoEventRoutine()
    {
		entities[1].anim.Play("Window");
		Party.MoveTo(Party.GetPosFromNode(nodes[3]), 0.5f, true, Entity.Direction.East);
		while (!Party.IsStopped()) yield return null;
		yield return TextSystem.Routine("GizmoEventD1");
		for (float t = 0; t < 30; t += Main.deltaTime) yield return null;
		entities[2].LookAt(Entity.Direction.West);
		entities[2].Emoticon(Entity.Emoticons.Exclaim, true);
		while (IsInstanceValid(entities[2].emoticonObj))
		{
			yield return null;
        }
		entities[2].DoAutoMove(entities[2].GlobalPosition + Vector2.Down * 40, 0.75f);
		// The 30-unit wait is yielded while entities[2] is still walking, so the window animation
		// switches partway through that walk.
		yield return Coroutine.Wait(30);
		entities[1].anim.Play("WindowSide");
		while (entities[2].moving != null) yield return null;
		entities[2].LookAt(Entity.Direction.West);
		yield return TextSystem.Routine("GizmoEventD1_2");
		yield return Coroutine.Wait(30);
		entities[1].anim.Play("Window");
		Player.instance.followers[0].anim.Play("SideIdle");
		entities[2].LookAt(Entity.Direction.North);
		yield return TextSystem.Routine("GizmoEventD1_3");
		Vector2 door = entities[1].GlobalPosition;
		entities[1].DoAutoMove(new Vector2[] { door + Vector2.Down * 90, door + new Vector2(-200, 90) }, 0.8f);
		// While entities[1] walks 90 units down and then to (-200, 90) relative to its start,
		// entities[2] turns to face it every frame.
		while (entities[1].moving != null)
        {
			entities[2].LookAt(entities[1].GlobalPosition);
			yield return null;
        }
		entities[1].QueueFree();
		entities[2].LookAt(Entity.Direction.West);
		yield return TextSystem.Routine("GizmoEventD1_4");
		entities[2].DoAutoMove(entities[2].GlobalPosition + Vector2.Left * 200, 0.65f);
		while (entities[2].moving != null) yield return null;
		entities[2].QueueFree();
		yield return TextSystem.Routine("GizmoEventD1_5");
		SaveFile.AddFlag(SaveFile.Flags.GizmoTalkD1);
    }

	void MosShopFlashLight()
    {
		Main.inEvent = Coroutine.Start(MoShop(Items.IDs.BrokenFlashlight, 0));
    }

	void MosShopPipe()
	{
		Main.inEvent = Coroutine.Start(MoShop(Items.IDs.MetalPipe, 1));
	}

	void MosShopMotherboard()
	{
		Main.inEvent = Coroutine.Start(MoShop(Items.IDs.Motherboard, 2));
	}

	/// <summary>
	/// Price starts at 10 and is lowered only for MetalPipe to 9 and Motherboard to 8, so
	/// BrokenFlashlight and any other id cost 10. The dialogue key is Mo plus the enum name, the
	/// get-text key is the enum name plus Get, and index picks which nodes entry is freed on
	/// purchase.
	/// </summary>
	IEnumerator MoShop(Items.IDs id, int index)
    {
		int price = 10;
		string key = "Mo" + id.ToString();
		switch (id)
        {
			case Items.IDs.MetalPipe:
				{
					price = 9;
					break;
				}
			case Items.IDs.Motherboard:
				{
					price = 8;
					break;
				}
        }
		TextSystem.GetText(key);
		while (TextSystem.instance.Visible) yield return null;
		// Answer 1 cancels and any other answer tries to buy. Having exactly the price is enough:
		// gold 9 buys the pipe and leaves 0.
		if (TextSystem.lastPrompt == 1)
        {
			TextSystem.GetText("MoCancel");
        } else
        {
			if (SaveFile.current.gold >= price)
            {
				Audio.PlaySound("snd_buyitem.wav");
				SaveFile.current.gold -= price;
				TextSystem.GetText("MoThanks");
				while (TextSystem.instance.Visible) yield return null;
				nodes[index].QueueFree();
				Audio.PlaySound("snd_item_ch1.wav");
				// This Get text, MoCancel and MoNoCash are each left open and waited on by the
				// single loop after the branches.
				TextSystem.GetText(id.ToString() + "Get");
				SaveFile.current.lwItems.Add(id);
            } else
            {
				TextSystem.GetText("MoNoCash");
			}
        }
		while (TextSystem.instance.Visible) yield return null;
	}

	void CornChowder()
    {
		Main.inEvent = Coroutine.Start(ChowderEvent());
    }

	IEnumerator ChowderEvent()
    {
		// The item and flag are granted only after the ChowderEvent text completes, then nodes[17]
		// is freed.
		yield return TextSystem.Routine("ChowderEvent");
		SaveFile.current.lwItems.Add(Items.IDs.Chowder);
		SaveFile.AddFlag(SaveFile.Flags.GotChowder);
		nodes[17].QueueFree();
    }

	/// <summary>
	/// Starts the basement routine from LWDay2Events only when Day1End is set, Day2End is not, and
	/// GizmoFollowing is set; otherwise it shows a plain text with no coroutine.
	/// </summary>
	void SadieBackdoor()
    {
		if (SaveFile.HasFlag(SaveFile.Flags.Day1End) && !SaveFile.HasFlag(SaveFile.Flags.Day2End) && SaveFile.HasFlag(SaveFile.Flags.GizmoFollowing))
        {
			Main.inEvent = Coroutine.Start(LWDay2Events.SadieEnterBasement());
        } else
        {
			TextSystem.GetText("SadieBackdoor");
        }
    }

	void BulletinBoard()
    {
		IEnumerator routine;
		// Godot's Y grows downward, so a larger Y than Check.lastPos.Y means the player is below
		// that point and reads the front; otherwise the back side is read.
		if (Player.entity.GlobalPosition.Y > Check.lastPos.Y)
		{
			routine = BoardEvent(false);
			CommonEvents.DoEvent(routine);
		}
		else
		{
			routine = BoardEvent(true);
			CommonEvents.DoEvent(routine);
		}
	}

	IEnumerator BoardEvent(bool back)
	{
		// The back side shows BoardBack first. currentDay 0 and 1 each choose their own letter and
		// other days show nothing more; ReadLetter replaces Main.inEvent from inside this routine.
		if (back)
		{
			yield return TextSystem.Routine("BoardBack");
			switch (SaveFile.current.values[SaveFile.currentDay])
			{
				case 0: // first letter
					Main.inEvent = Coroutine.Start(CommonEvents.ReadLetter(Texts.letters[SaveFile.Letters.Bulletin1B], SaveFile.Letters.None));
					break;
				case 1:
					Main.inEvent = Coroutine.Start(CommonEvents.ReadLetter(Texts.letters[SaveFile.Letters.Bulletin2B], SaveFile.Letters.None));
					break;
				default:
					break;
			}
		}
		else
		{
			switch (SaveFile.current.values[SaveFile.currentDay])
			{
				case 0: // first letter
					Main.inEvent = Coroutine.Start(CommonEvents.ReadLetter(Texts.letters[SaveFile.Letters.Bulletin1], SaveFile.Letters.None));
					break;
				case 1:
					Main.inEvent = Coroutine.Start(CommonEvents.ReadLetter(Texts.letters[SaveFile.Letters.Bulletin2], SaveFile.Letters.None));
					break;
			}
		}
	}
}
