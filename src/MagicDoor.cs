/*
 * A warp door sprite stays locked until an optional save flag is set. Once unlocked, interacting
 * with it builds a list of destinations from save progress and starts a coroutine. The coroutine
 * prompts the player, fades out, loads the chosen room and places the party there. Interact and
 * Event share three parallel lists (prompt labels, target room IDs and spawn positions), all
 * indexed by the chosen option.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class MagicDoor : Sprite2D
{
	[Export]
	Node2D smoke;
	[Export]
	SaveFile.Flags neededFlag;
	/// <summary>
	/// A locked door shows frame 2 with the smoke hidden; an unlocked door shows frame 0 with the
	/// smoke shown.
	/// </summary>
	public override void _EnterTree()
	{
		if (neededFlag != SaveFile.Flags.None)
		{
			if (!SaveFile.HasFlag(neededFlag))
			{
				smoke.Visible = false;
				Frame = 2;
				return;
			}
		}
		Frame = 0;
		smoke.Visible = true;
	}

	string[] names;

	/// <summary>
	/// Index 0 is fixed; every later entry is rebuilt on each Interact so it lines up with tpNotes.
	/// </summary>
	List<Room.IDs> targets = new()
	{
		Room.IDs.DarkPrisonRight
	};
	List<Vector2> pos = new()
	{
		new(280, -220)
	};
	public void Interact()
	{
		if (neededFlag != SaveFile.Flags.None)
		{
			if (!SaveFile.HasFlag(neededFlag))
			{
				TextSystem.GetText("MagicDoorInactive");
				return;
			}
		}
		// Everything past index 0 is trimmed so repeated interactions don't append duplicate
		// destinations.
		targets.RemoveRange(1, targets.Count - 1);
		pos.RemoveRange(1, pos.Count - 1);

		names = FileAccess.Open(Texts.textFolder + "/WarpDoor.txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n');

		// An '@' in the text file marks a line break inside a single option.
		for (int i = 0; i < names.Length; i++)
			names[i] = names[i].Replace("@", "\n");

		List<string> tpNotes = new()
		{
			names[0]
		};
		if (!SaveFile.HasFlag(SaveFile.Flags.Day1End))
		{
			tpNotes.Add(names[1]);
			targets.Add(Room.IDs.SchoolDWLake);
			pos.Add(new(460, 293));

			tpNotes.Add(names[4]);
			targets.Add(Room.IDs.SchoolDWKanako);
			pos.Add(new(-450, -315));

			if (SaveFile.HasFlag(SaveFile.Flags.BearingFortMainGate))
			{
				tpNotes.Add(names[5]);
				targets.Add(Room.IDs.SchoolDWPenny);
				pos.Add(new(-72, -330));
			}
		}
		else if (!SaveFile.HasFlag(SaveFile.Flags.Day2End))
		{
			//Depends on if Gard moved the door or not
			bool gardenerDid = SaveFile.HasFlag(SaveFile.Flags.GuardenerMovedDoor);
			// The label, room and position all branch on the same flag, which keeps the three
			// lists aligned.
			tpNotes.Add(names[gardenerDid ? 7 : 2]);
			targets.Add(gardenerDid ? Room.IDs.ChujinDWGardener : Room.IDs.ChujinDWEntranceHall);
			pos.Add(gardenerDid ? new(-128, -120) : new(544, 202));

			if (SaveFile.current.values[SaveFile.gameProgress] >= 23)
			{
				tpNotes.Add(names[3]);
				targets.Add(Room.IDs.ChujinDWUpstairsBalloons);
				pos.Add(new(206, -120));
			}

			if (SaveFile.HasFlag(SaveFile.Flags.SpireChujinTV1))
			{
				tpNotes.Add(names[6]);
				targets.Add(Room.IDs.ChujinDWSpireCafe);
				pos.Add(new(-171, 280));
			}
		}

		Main.inEvent = Coroutine.Start(Event(tpNotes.ToArray()));
	}

	System.Collections.IEnumerator Event(string[] options)
	{
		TextSystem.SingleText(Texts.mainDiag["MagicDoorPrompt"][0].text, null, null, options);

		while (TextSystem.instance.Visible)
			yield return null;

		// TextSystem.lastPrompt is the index of the chosen option and indexes both targets and
		// pos.
		if (Room.current.id == targets[TextSystem.lastPrompt])
		{
			TextSystem.GetText("MagicDoorAlready");
			while (TextSystem.instance.Visible)
				yield return null;
			yield break;
		}

		SaveFile.AddFlag(SaveFile.Flags.KanakoTalkAfterTutorial);
		SaveFile.AddFlag(SaveFile.Flags.WarpDoorFirst);
		Frame = 1;
		Audio.PlaySound("snd_dooropen_ch1.wav");

		TextSystem.GetText("MagicDoorWarp");
		while (TextSystem.instance.Visible)
			yield return null;
		Audio.PlaySound("snd_doorclose_ch1.wav");
		CameraController.Transition(Main.colorBlack);
		Audio.music.Stop();

		// Accumulated Main.deltaTime must reach 30 before the room is loaded.
		float time = 0;
		while (time < 30)
		{
			yield return null;
			time += Main.deltaTime;
		}

		// The party is held under Main while the room is swapped, then reparented to the new room
		// one frame later.
		Party.Reparent(Main.instance);

		Room.LoadRoom(targets[TextSystem.lastPrompt], false);

		yield return null;

		Party.Reparent(Room.current);

		Player.entity.GlobalPosition = pos[TextSystem.lastPrompt];
		Player.entity.direction = Entity.Direction.South;
		Player.entity.UpdateAnim();
		Party.TeleportFollowers();

		time = 0;
		while (time < 30)
		{
			yield return null;
			time += Main.deltaTime;
		}

		Audio.PlaySound("snd_dooropen_ch1.wav");
		Party.LookAt(Entity.Direction.South);
		// The screen fades back in over 30, and the event ends only when that transition routine
		// is done.
		CameraController.Transition(Main.colorClearB, 30);

		Room.current.DoMusic();

		while (!CameraController.transitionRoutine.done)
			yield return null;
	}
}
