/*
 * Day-two cutscene coroutines run as IEnumerators: a bare yield waits one frame, and a yielded
 * routine (waits, camera fades, dialogue) runs before the next step. Both static routines load a
 * room and then, one frame later, replace the shared instance with the new room's first event
 * pointer before reading its nodes and entities. ReturnFromDungeonWithD stages a return into the
 * shop in one of two versions, then clears and sets save flags and sets progress to 200.
 * SadieEnterBasement moves the party into Sadie's house, and DateWithSadie runs a prompt-driven
 * scene that ends with progress 201 and a changed Kanako counter on most paths.
 */
using Godot;
using System.Collections;

public partial class LWDay2Events : Node2D 
{
	/// <summary>
	/// The KanaAltRouteCh2 flag, read once into goodEnd, picks both the staging and every dialogue
	/// key, so both branches must leave Kana, D and the party in matching places before the shared
	/// steps that follow.
	/// </summary>
	public static IEnumerator ReturnFromDungeonWithD(Entity.Direction dir = Entity.Direction.West)
	{
		Room.LoadRoom(Room.IDs.KetsukaneShop, true);
		// The one-frame yield lets the loaded room become Room.current before its event pointer is
		// read.
		yield return null;
		// Every later nodes and entities lookup here reads the new room's object, so this must
		// come before them.
		instance = (LWDay2Events)Room.current.eventPointers[0];
		SaveFile.current.flags.Remove(SaveFile.Flags.IsInDW);
		Party.Remove(2, true);
		Party.AnimMod();
		Party.ChangeCollider();
		var kana = instance.entities[0];
		var kakoro = Player.instance.followers[0];
		CameraController.SetPos(instance.nodes[5].GlobalPosition);
		Node2D D = instance.nodes[4];
		bool goodEnd = SaveFile.HasFlag(SaveFile.Flags.KanaAltRouteCh2);

		//Setup
		kana.GlobalPosition = new(-790, -72);
		// Kana's collider stays off for the whole scene and comes back on only after the last
		// dialogue.
		kana.collider.Disabled = true;
		Party.SetPosition(new Vector2[2] { new(-779, -41), new(-811, -41) });
		if(goodEnd)
        {
			//Quick hack for cutscene reasons
			(Player.entity.GlobalPosition, kakoro.GlobalPosition) = (kakoro.GlobalPosition, Player.entity.GlobalPosition);
			D.ZIndex = 1;
			((Sprite2D)D).RegionRect = new(580, 80, 20, 20);

			yield return Coroutine.Wait(5);
			kana.anim.Play("Hold");
			// D is placed 25 px above Kana so it reads as held, with ZIndex 1 drawing it above
			// her.
			D.GlobalPosition = kana.GlobalPosition + (Vector2.Up * 25);
		}
		else
		{
			kana.LookAt(Entity.Direction.East, false);
			D.GlobalPosition = new(-719, -33);
		}
		Party.LookAt(Entity.Direction.North);
		// The fade-in starts only after every position is set, so the setup is hidden.
		yield return CameraController.WaitTransition(Main.colorClearB, 200);
		//All setup done

		if (goodEnd)
		{
			yield return TextSystem.Routine("ReturnFromDWD2Alt_1");
		}
		else
		{
			kana.LookAt(Entity.Direction.West, false);
			yield return TextSystem.Routine("ReturnFromDWD2_1");
			kana.LookAt(Entity.Direction.West, false);
			kana.Emoticon(Entity.Emoticons.Exclaim, true);
			Party.LookAt(Entity.Direction.West);
			// The loop holds until the emoticon node has been freed.
			while (IsInstanceValid(kana.emoticonObj))
				yield return null;

			// Kana walks to a point 5 px above D, then picks it up below.
			kana.DoAutoMove(D.GlobalPosition + (Vector2.Up * 5), 0.5f);
			while (kana.moving != null) yield return null;
			kana.LookAt(Entity.Direction.South, false);
			yield return Coroutine.Wait(30);
			D.ZIndex = 1;
			kana.ShakeAnimChange("Hold");
			D.GlobalPosition = kana.GlobalPosition + (Vector2.Up * 25);
			yield return Coroutine.Wait(60);
			yield return TextSystem.Routine("ReturnFromDWD2_2");
		}

		//Kana return back to her place
		D.QueueFree();
		// The axis order of the walk back differs by branch, matching where each version placed
		// her.
		kana.DoAutoAlign(kana.startPos, 0.5f, alignDir: goodEnd ? Entity.AlignDir.Horizontal : Entity.AlignDir.Vertical);
		while (kana.moving != null) yield return null;
		kana.LookAt(Entity.Direction.North, false);
		Party.LookAt(Entity.Direction.West);
		yield return Coroutine.Wait(100);
		// She keeps her own column and moves onto the player's row.
		kana.DoAutoMove(new Vector2(kana.GlobalPosition.X, Player.entity.GlobalPosition.Y), 0.5f);
		while (kana.moving != null) yield return null;
		kana.LookAt(Entity.Direction.East, false);
		yield return Coroutine.Wait(30);

		yield return TextSystem.Routine(goodEnd ? "ReturnFromDWD2Alt_2" : "ReturnFromDWD2_3");

		if (goodEnd)
		{
			// 25 px to the right of Kakoro here, because the good end swapped Kakoro into the
			// player's old spot.
			kana.DoAutoMove(kakoro.GlobalPosition + (Vector2.Right * 25), 0.45f);
		}
		else
		{
			kana.DoAutoMove(Player.entity.GlobalPosition + (Vector2.Right * 25), 0.45f);
		}

		while (kana.moving != null) yield return null;
		yield return Coroutine.Wait(30);
		if(!goodEnd)
		{
			yield return TextSystem.Routine("ReturnFromDWD2_4");
			yield return Coroutine.Wait(60);
			yield return TextSystem.Routine("ReturnFromDWD2_5");
		}
		else
		{
			yield return TextSystem.Routine("ReturnFromDWD2Alt_3");

			//hug
			Vector2 kakoroPos = kakoro.GlobalPosition;
			// Kakoro's start point is saved just above so he can walk back after the hug.
			yield return kakoro.WaitAutoMove(kana.GlobalPosition + (Vector2.Left * 15), 0.5f, Entity.Animations.Walk, Entity.Animations.Idle, Entity.Direction.None, true);
			kana.ShakeAnimChange("KanakoHugAlt");
			kana.anim.Advance(0);
			// Kakoro is hidden while the hug animation plays, and Advance(0) shows its first frame
			// at once so he never seems to vanish first.
			kakoro.Visible = false;
			yield return Coroutine.Wait(100);
			yield return TextSystem.Routine("ReturnFromDWD2Alt_4");
			kana.anim.Play("SideIdle");
			kakoro.Visible = true;
			yield return kakoro.WaitAutoMove(kakoroPos, 0.5f, Entity.Animations.Walk, Entity.Animations.Idle, Entity.Direction.None, false);
			yield return Coroutine.Wait(50);
			yield return TextSystem.Routine("ReturnFromDWD2Alt_5");
		}

		kana.DoAutoAlign(kana.startPos, 0.5f, alignDir: Entity.AlignDir.Horizontal);
		while (kana.moving != null) yield return null;
		if (!goodEnd)
		{
			kakoro.DoAutoMove(Player.entity.GlobalPosition + new Vector2(-20, 0f), 0.4f);
			while (kakoro.moving != null) yield return null;
			Player.entity.LookAt(Entity.Direction.East, false);
		}
        else
        {
			Player.entity.MutualLook(kakoro);
			yield return Coroutine.Wait(40);
		}
		yield return TextSystem.Routine(goodEnd ? "ReturnFromDWD2Alt_6" : "ReturnFromDWD2_6");

		// The flag changes and progress 200 close the dungeon trip before control returns.
		kana.collider.Disabled = false;
		SaveFile.current.flags.Remove(SaveFile.Flags.Day2KanakoRoomCheck);
		SaveFile.current.flags.Remove(SaveFile.Flags.NightTime);
		SaveFile.current.flags.Remove(SaveFile.Flags.LockLightWorldPortal);
		SaveFile.current.flags.Remove(SaveFile.Flags.MagicDoorActive);
		SaveFile.AddFlag(SaveFile.Flags.ChujinFountainSealed);
		SaveFile.current.values[SaveFile.gameProgress] = 200;
		// The room's music and the party collider are only restored after the end routine
		// finishes.
		yield return CommonEvents.EndRoutine(true, 0.5f);
		Room.current.DoMusic(-1);
		Party.ChangeCollider(true);
	}

	/// <summary>
	/// Sadie's back door on day 2: the party slips into her house and is found there.
	/// </summary>
	public static IEnumerator SadieEnterBasement()
	{
		yield return LWDay1Events.DoorSound();
		yield return CameraController.WaitTransition(Main.colorBlack, 30);
		Room.LoadRoom(Room.IDs.SadiesHouse, true);
		yield return null;
		// The instance is fetched again from the house room before nodes[0] is read.
		instance = (LWDay2Events)Room.current.eventPointers[0];
		Party.SetPosition(instance.nodes[0]);
		Party.LookAt(Entity.Direction.North);
		Player.instance.ResetFollowStep();
		// The camera must follow the player again after the room load.
		CameraController.instance.follow = Player.entity;
		Room.current.DoMusic(-1);
		yield return CameraController.WaitTransition(Main.colorClearB, 30);
		yield return TextSystem.Routine("SadieEnterBasement");
	}

	/// <summary>
	/// Unlike the static routines, this one uses this object's own entities and nodes.
	/// </summary>
	public IEnumerator DateWithSadie()
	{
		yield return TextSystem.Routine("SadieEventD2_1", null);
		// Prompt 0 ends the routine with no save changes, so the event can be run again.
		if(TextSystem.lastPrompt == 0)
		{
			yield break;
		}
		Entity kakoro = Player.instance.followers[0];
		Entity sadie = entities[1];
		// Colliders are off only while the party walks to nodes[7] and back on once it has
		// stopped.
		Party.ChangeCollider(false);

		Party.MoveTo(Party.GetPosFromNode(nodes[7]), 0.75f, true, Entity.Direction.East, Entity.AlignDir.Vertical);
		while(!Party.IsStopped()) yield return null;
		Party.ChangeCollider(true);

		yield return Coroutine.Wait(30);
		Player.entity.ShakeAnimChange(Player.entity.animMod == Entity.AnimMods.Hat? "SitPoliteHat" : "SitPolite");
		yield return Coroutine.Wait(40);
		kakoro.ShakeAnimChange("SitPolite");
		yield return Coroutine.Wait(80);
		yield return TextSystem.Routine("SadieEventD2_2");

		sadie.anim.Play("Special");
		Audio.ChangeMusic(null, 3);
		yield return CameraController.WaitTransition(Main.colorBlack, 100);
		yield return Coroutine.Wait(30);

		// For example, a score of 5 without the alt-route flag fails, so NightTime is set and only
		// the fail dialogue follows.
		bool goodRoute = SaveFile.KanakoScore() >= 6 || SaveFile.HasFlag(SaveFile.Flags.KanaAltRouteCh2);
		if(!goodRoute) SaveFile.AddFlag(SaveFile.Flags.NightTime);
		Room.LoadRoom(Room.IDs.WildEastMain, true);
		Audio.PlaySound("snd_doorclose_ch1.wav");
		yield return null;

		while(!Audio.routine.done) yield return null;
		Audio.ChangeMusic(Room.current.music[0], 0.5f);
		Party.SetPosition(new Vector2(662, 5));
		Party.LookAt(Entity.Direction.South);
		Player.entity.DoAutoMove(Player.entity.GlobalPosition + Vector2.Down * 20, 0.3f);
		yield return CameraController.WaitTransition(Main.colorClearB, 100);

		yield return Coroutine.Wait(30);
		Player.entity.LookAt(Entity.Direction.North, false);

		yield return TextSystem.Routine("PostSadieDay2_1");
		if(goodRoute) {
			yield return TextSystem.Routine("Day2MinesDate_1");
			// Prompt 2 turns the date down; any other answer accepts it in the else branch below.
			if (TextSystem.lastPrompt == 2)
			{
				if(SaveFile.HasFlag(SaveFile.Flags.KanaAltRouteCh2))
                {
					//Bad ending!
					Audio.ChangeMusic(null, 2);
					yield return Coroutine.Wait(150);
					yield return TextSystem.Routine("KanaD2DateRejectAlt");
					// With prompt 0 the counter drops by 1 here and by 5 more in the bad ending
					// below, a total of 6, and anger rises by 2.
					if(TextSystem.lastPrompt == 0)
                    {
						yield return Coroutine.Wait(200);
						yield return TextSystem.Routine("KanaD2DateRejectAltA");
						SaveFile.current.values[SaveFile.kanakoCounter]--;
						SaveFile.current.values[SaveFile.kanakoAngry] += 2;
					}
					else
                    {
						SaveFile.current.values[SaveFile.gameProgress] = 201;
						SaveFile.AddFlag(SaveFile.Flags.SadieEventDay2_2);
						SaveFile.AddFlag(SaveFile.Flags.KanakoDateDay2Start);
						SaveFile.AddFlag(SaveFile.Flags.CanEnterMines);
						Room.current.DoMusic(-1);
						SaveFile.current.values[SaveFile.kanakoCounter]++;
						// This branch sets SadieEventDay2_2 itself because yield break skips the
						// final line.
						yield break;
					}
                }
				else
				{
					yield return TextSystem.Routine("PostSadieDay2_DateFail");
				}

				//BAD ENDING
				SaveFile.current.values[SaveFile.kanakoCounter] -= 5;
				yield return CameraController.WaitTransition(Main.colorBlack, 60, 20);
				SaveFile.AddFlag(SaveFile.Flags.NightTime);
				// Positions are saved before the reload and put back after it, so the party stays
				// in place while the room reloads with NightTime.
				Vector2[] positions = Party.GetPositions();
				Room.LoadRoom(Room.IDs.WildEastMain, true);
				Party.SetPosition(positions);

				yield return TextSystem.Routine("Day2MinesDate_1P3_2");
				Room.current.DoMusic(-1);
				yield return CameraController.WaitTransition(Main.colorClearB, 60);
				SaveFile.current.values[SaveFile.gameProgress] = 201;
			}
			else
			{
				SaveFile.current.values[SaveFile.gameProgress] = 201;
				SaveFile.AddFlag(SaveFile.Flags.KanakoDateDay2Start);
				SaveFile.AddFlag(SaveFile.Flags.CanEnterMines);
				SaveFile.current.values[SaveFile.kanakoCounter]++;
			}
		}
		else 
		{
			//fail!
			yield return TextSystem.Routine("PostSadieDay2_DateFail");
			SaveFile.current.values[SaveFile.gameProgress] = 201;
		}
		// This flag is set on every path that runs to the end.
		SaveFile.AddFlag(SaveFile.Flags.SadieEventDay2_2);
	}

}
