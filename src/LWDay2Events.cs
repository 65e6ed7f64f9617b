/*
 * Runs the day-two morning cutscene and the school scene after it as one long coroutine. _Ready
 * caches this scene's waypoint nodes and entities, and the static coroutine reads them through
 * instance. If JuneRecessDay2 is already set, _Ready skips the event and restores its end state:
 * the camera limit, the foreground tiles and the player position. Otherwise it starts
 * Day2MorningEvent as Main.inEvent, and the event sets JuneRecessDay2 when it finishes. Text,
 * pauses and camera moves are awaited by yielding each frame until a condition holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Godot.Control;

public partial class LWDay2Events : Node2D
{
	/// <summary>
	/// Set on every _Ready, so it refers to the most recently readied copy of this node.
	/// </summary>
	public static LWDay2Events instance;
	/// <summary>
	/// Enumerators stepped once per frame by _Process; any enumerator one of them yields is
	/// appended and stepped alongside it rather than awaited.
	/// </summary>
	public List<IEnumerator<object>> handlers = [];
	/// <summary>
	/// Children of "Nodes" in child order; the event uses indices 0–2 and 3–5 as walking waypoints,
	/// and Cast throws if any child is not a Node2D.
	/// </summary>
	public Node2D[] nodes;
	/// <summary>
	/// Children of "Entities" in child order; the event reads indices 0, 1 and 2, so the scene
	/// needs at least three.
	/// </summary>
	public Entity[] entities;
	/// <summary>
	/// Static so it outlives room reloads; _Ready compares it with Main.inEvent to avoid restarting
	/// an event that is still running.
	/// </summary>
	static Coroutine morning;
	public override void _Ready()
	{
		instance = this;
		nodes = GetNode("Nodes").GetChildren().Cast<Node2D>().ToArray();
		entities = new Entity[GetNode("Entities").GetChildCount()];
		for (int i = 0; i < entities.Length; i++)
		{
			entities[i] = GetNode("Entities").GetChild<Entity>(i);
		}
		// The event already finished, so only its end state is rebuilt.
		if (SaveFile.HasFlag(SaveFile.Flags.JuneRecessDay2))
		{
			Room.current.cameraLimit = new Vector2[] { new Vector2(-138, 9999), new Vector2(999, 9999) };
			ShowForegroundPassageWHallway(this);
			// Reset before the teleport below, so followers do not trail from the old position.
			Player.instance.ResetFollowStep();
			Player.entity.GlobalPosition = new Vector2(-160, -20);
		}
		// Only on day 2 (day 1 ended, or a day-2 start), and not again when the event reloads a room.
		else if ((SaveFile.HasFlag(SaveFile.Flags.Day1End) || SaveFile.HasFlag(SaveFile.Flags.StartFromD2)) && (morning?.done != false || morning != Main.inEvent))
		{
			// Run as the room's event, so the routines it yields are waited on.
			Main.inEvent = morning = Coroutine.Start(Day2MorningEvent());
		}
	}
	public override void _Process(double delta)
	{
		base._Process(delta);
		// Walks backward so RemoveAt(i) leaves the unvisited lower indices intact; entries
		// appended during the loop sit above i and are first stepped next frame.
		for (int i = handlers.Count - 1; i >= 0; i--)
		{
			bool finished = !handlers[i].MoveNext();
			if (handlers[i].Current is IEnumerator<object>)
			{
				handlers.Add(handlers[i].Current as IEnumerator<object>);
			}
			if (finished)
			{
				handlers.RemoveAt(i);
			}
		}
	}

	/// <summary>
	/// Static, so it reaches scene data only through instance. Waits are counted in accumulated
	/// Main.deltaTime.
	/// </summary>
	public static IEnumerator<object> Day2MorningEvent()
	{
		yield return TextSystem.Routine("Day2MorningEvent_1");
		Player.entity.Emoticon(Entity.Emoticons.Exclaim);
		Player.entity.LookAt(Entity.Direction.East, false);
		// Holds until the exclamation emoticon has been freed.
		while (IsInstanceValid(Player.entity.emoticonObj))
		{
			yield return null;
		}
		Entity kanako = Entity.Create(Entity.IDs.Kanako, new Vector2(-249, -115), direction: Entity.Direction.East);
		Entity chujin = Entity.Create(Entity.IDs.Chujin, new Vector2(-305, -115), direction: Entity.Direction.West);
		// Pans to 40 px left of Kanako; the player is repositioned below while the camera looks
		// elsewhere.
		yield return CameraController.Pan(kanako.GlobalPosition + Vector2.Left * 40, 0.65f, true, 400);
		Player.entity.GlobalPosition = new Vector2(11, -60);
		// Opens the limits so the later pans are not clamped.
		Room.current.cameraLimit = new Vector2[] { -Vector2.One * 99999, Vector2.One * 99999 };
		Player.entity.LookAt(Entity.Direction.North, false);
		yield return TextSystem.Routine("Day2MorningEvent_2");
		// Started separately so the pan runs while Kanako walks; it is only awaited with her
		// emoticon further down.
		Coroutine coroutine = Coroutine.Start(CameraController.Pan(new Vector2(Player.entity.GlobalPosition.X, CameraController.instance.GlobalPosition.Y + 30), 0.65f, true, 600));
		kanako.DoAutoMove([new Vector2(kanako.GlobalPosition.X, -104), new Vector2(Player.entity.GlobalPosition.X, -104)], 1);
		yield return Coroutine.Wait(50);
		// Disabled so Chujin can walk through other colliders to the door.
		chujin.collider.Disabled = true;
		chujin.DoAutoAlign(new Vector2(-320, -125), 0.5f, Entity.Animations.Walk, Entity.Animations.Idle, Entity.AlignDir.Horizontal, Entity.Direction.None);
		while (chujin.moving != null)
		{
			yield return null;
		}
		Audio.PlaySound("snd_dooropen_ch1.wav");
		yield return Coroutine.Wait(50);
		Audio.PlaySound("snd_doorclose_ch1.wav");
		// Freed only after the open and close sounds, so the exit reads as leaving through the
		// door.
		chujin.QueueFree();
		while (kanako.moving != null)
		{
			yield return null;
		}
		kanako.LookAt(Entity.Direction.South);
		kanako.Emoticon(Entity.Emoticons.Exclaim);
		// Both the emoticon and the earlier pan must finish before the next text.
		while (IsInstanceValid(kanako.emoticonObj) || !coroutine.done)
		{
			yield return null;
		}
		yield return TextSystem.Routine("Day2MorningEvent_3");
		Player.entity.DoAutoMove(Player.entity.GlobalPosition + Vector2.Down * 100, 0.35f);
		kanako.DoAutoMove(kanako.GlobalPosition + Vector2.Down * 100, 0.35f);
		Audio.ChangeMusic(null, 3);
		// Camera stops following, so the player and Kanako walk 100 px down out of view during the
		// fade.
		CameraController.instance.follow = null;
		yield return CameraController.WaitTransition(Main.colorBlack, 120, 100);
		yield return Coroutine.Wait(60);
		coroutine = Coroutine.Start(CommonEvents.DayAnim(2));
		// Waits for the day animation and for the player's walk to finish.
		while (!coroutine.done || Player.entity.moving != null)
		{
			yield return null;
		}
		Room.LoadRoom(Room.IDs.SchoolMain, true);
		// One frame passes so the reloaded room is in place before the bell plays.
		yield return null;
		AudioStreamPlayer bellAudio = Audio.PlaySound("snd_wild_east_bell.wav");
		yield return null;
		while (IsInstanceValid(bellAudio) && bellAudio.Playing)
		{
			yield return null;
		}
		// Hides the shadow layer for the classroom scene.
		Room.current.tileMap.SetLayerEnabled(Room.current.shadowLayer, false);
		coroutine = Coroutine.Start(LWDay1Events.DoorSound());
		while (!coroutine.done)
		{
			yield return null;
		}
		Player.entity.GlobalPosition = new Vector2(-9, -4);
		// Camera placed 75 px above the player.
		CameraController.instance.GlobalPosition = Player.entity.GlobalPosition + Vector2.Up * 75;
		Player.entity.LookAt(Vector2.Up);
		TextSystem.GetText("SchoolEventDay2-1");
		// Each GetText call is followed by a loop like this, which holds the event while the text
		// box is visible.
		while (TextSystem.instance.Visible)
		{
			yield return null;
		}
		CameraController.Transition(Main.colorClearB, 80, 100);
		while (!CameraController.transitionRoutine.done)
		{
			yield return null;
		}
		Room.current.DoMusic(3);
		TextSystem.GetText("SchoolEventDay2-2");
		while (TextSystem.instance.Visible)
		{
			yield return null;
		}
		// Music pauses for a gap of 120 accumulated Main.deltaTime; elapsed grows after each
		// yield, so the loop ends once the sum reaches 120.
		Audio.music.StreamPaused = true;
		float elapsed = 0;
		while (elapsed < 120)
		{
			yield return null;
			elapsed += Main.deltaTime;
		}
		TextSystem.GetText("SchoolEventDay2-4");
		while (TextSystem.instance.Visible)
		{
			yield return null;
		}
		elapsed = 0;
		while (elapsed < 100)
		{
			yield return null;
			elapsed += Main.deltaTime;
		}
		Audio.music.StreamPaused = false;
		TextSystem.GetText("SchoolEventDay2-5");
		while (TextSystem.instance.Visible)
		{
			yield return null;
		}
		Audio.music.StreamPaused = true;
		elapsed = 0;
		while (elapsed < 120)
		{
			yield return null;
			elapsed += Main.deltaTime;
		}
		TextSystem.GetText("SchoolEventDay2-6");
		while (TextSystem.instance.Visible)
		{
			yield return null;
		}
		Audio.music.StreamPaused = false;
		TextSystem.GetText("SchoolEventDay2-7");
		while (TextSystem.instance.Visible)
		{
			yield return null;
		}
		instance.entities[0].collider.Disabled = true;
		instance.entities[0].DoAutoMove(new Vector2[] { instance.nodes[0].GlobalPosition, instance.nodes[1].GlobalPosition, instance.nodes[2].GlobalPosition }, 1f);
		// Set after DoAutoMove, which creates the moving object this field belongs to.
		instance.entities[0].moving.dirAtEnd = Entity.Direction.North;
		while (instance.entities[0].moving != null)
		{
			yield return null;
		}
		// Pans 30 px down and waits for it before the note is thrown.
		coroutine = Coroutine.Start(CameraController.Pan(CameraController.instance.GlobalPosition + Vector2.Down * 30, 0.25f, true, 400));
		while (!coroutine.done)
		{
			yield return null;
		}
		instance.entities[1].anim.Play("Note");
		elapsed = 0;
		while (elapsed < 45)
		{
			yield return null;
			elapsed += Main.deltaTime;
		}
		instance.entities[1].anim.Play("NoteToss");
		// Crumpled note sprite, parented to the current room.
		Sprite2D crumple = new Sprite2D()
		{
			Texture = GD.Load<Texture2D>("res://Sprites/Bullets/Trash.tres"),
			Scale = Vector2.One * 0.65f,
			ZIndex = 1
		};
		Room.current.AddChild(crumple);
		Vector2 pointA = instance.entities[1].GlobalPosition + new Vector2(-15, -20);
		Vector2 pointC = Player.entity.GlobalPosition + Vector2.Up * 16;
		// The control point sits 30 px above the midpoint of the throw, so the note arcs upward.
		// At elapsed/duration = 0.5 a quadratic curve reaches halfway to that lift, 15 px above the
		// straight line.
		Vector2 pointB = pointA.Lerp(pointC, 0.5f) + Vector2.Up * 30;
		elapsed = 0;
		float duration = 60;
		while (elapsed < duration)
		{
			// t = elapsed / duration runs from 0 toward 1; at elapsed 30 of 60, t = 0.5 and the
			// note is at the top of its arc.
			crumple.GlobalPosition = Common.Beizier(pointA, pointB, pointC, elapsed / duration);
			// Turns one degree per unit of Main.deltaTime, about 60 degrees over the throw.
			crumple.RotationDegrees -= Main.deltaTime;
			yield return null;
			elapsed += Main.deltaTime;
		}
		crumple.QueueFree();
		Audio.PlaySound("snd_item_ch1.wav");
		elapsed = 0;
		while (elapsed < 30)
		{
			yield return null;
			elapsed += Main.deltaTime;
		}
		crumple = null;
		TextSystem.GetText("SchoolEventDay2-8");
		while (TextSystem.instance.Visible)
		{
			yield return null;
		}
		// A lastPrompt of 0 means the first choice was taken; only then is the note added to the
		// save's letters.
		if (TextSystem.lastPrompt == 0)
		{
			SaveFile.current.letters.Add(SaveFile.Letters.CrumpledNoteD2);
			TextSystem.GetText("SchoolEventDay2-Note");
			while (TextSystem.instance.Visible)
			{
				yield return null;
			}
			if (TextSystem.lastPrompt == 0)
			{
				// The Kanako counter rises only when the first choice is taken at both prompts.
				SaveFile.current.values[SaveFile.kanakoCounter]++;
				Audio.PlaySound("snd_bell_ch1.wav");
				Player.entity.Shake(10);
				// Hat and no-hat variants of the same animation, chosen by animMod; the same
				// pattern is used for NorthIdle below.
				Player.entity.anim.Play(Player.entity.animMod == Entity.AnimMods.Hat ? "ThumbsUpBackHat" : "ThumbsUpBack");
				elapsed = 0;
				while (elapsed < 30)
				{
					yield return null;
					elapsed += Main.deltaTime;
				}
			}
		}
		elapsed = 0;
		while (elapsed < 100)
		{
			yield return null;
			elapsed += Main.deltaTime;
		}
		Player.entity.direction = Entity.Direction.North;
		instance.entities[1].LookAt(Vector2.Up, true);
		instance.entities[0].LookAt(Vector2.Down);
		yield return null;
		TextSystem.GetText("SchoolEventDay2-9");
		while (TextSystem.instance.Visible)
		{
			// Replayed every frame so the player keeps facing north while the text is up.
			Player.entity.anim.Play(Player.entity.animMod == Entity.AnimMods.Hat ? "NorthIdleHat" : "NorthIdle");
			yield return null;
		}
		Audio.ChangeMusic(null, 3);
		CameraController.Transition(Main.colorBlack, 120, 10);
		elapsed = 0;
		while (elapsed < 80)
		{
			yield return null;
			elapsed += Main.deltaTime;
		}
		TextSystem.GetText("SchoolEventDay2-10");
		// Needs both the text closed and the fade to black finished.
		while (TextSystem.instance.Visible || !CameraController.transitionRoutine.done)
		{
			yield return null;
		}
		bellAudio = Audio.PlaySound("snd_wild_east_bell.wav");
		yield return null;
		// Read before the reload, while entities[1] still belongs to the current room; the
		// follower is placed there afterwards.
		Vector2 kanakoPos = instance.entities[1].GlobalPosition;
		while (bellAudio.Playing)
		{
			yield return null;
		}
		// Set before reloading, so the reloaded room reflects that the classroom part is done.
		SaveFile.AddFlag(SaveFile.Flags.KanakoEventDay2);
		Room.LoadRoom(Room.IDs.SchoolMain, true);
		yield return null;
		CameraController.instance.follow = Player.entity;
		// Kanako joins the party; followers[0] below is taken to be her.
		Party.AddFollower(Party.IDs.Kanako, true, false);
		yield return null;
		TextSystem.GetText("SchoolEventDay2-11");
		while (TextSystem.instance.Visible)
		{
			yield return null;
		}
		Player.instance.followers[0].GlobalPosition = kanakoPos;
		Player.instance.followers[0].LookAt(Vector2.Up);
		yield return null;
		// Moves straight along Y to the follower's row, then faces east.
		instance.entities[2].DoAutoMove(new Vector2(instance.entities[2].GlobalPosition.X, Player.instance.followers[0].GlobalPosition.Y), 0.35f);
		instance.entities[2].moving.dirAtEnd = Entity.Direction.East;
		Room.current.DoMusic(-1);
		CameraController.Transition(Main.colorClearB, 80);
		// Waits for both the fade-in and the walk.
		while (!CameraController.transitionRoutine.done || instance.entities[2].moving != null)
		{
			yield return null;
		}
		Player.instance.followers[0].LookAt(Vector2.Right);
		elapsed = 0;
		while (elapsed < 30)
		{
			yield return null;
			elapsed += Main.deltaTime;
		}
		TextSystem.GetText("SchoolEventDay2-12");
		while (TextSystem.instance.Visible)
		{
			yield return null;
		}
		// Leaves along waypoints 3 to 5.
		instance.entities[2].DoAutoMove(new Vector2[] { instance.nodes[3].GlobalPosition, instance.nodes[4].GlobalPosition, instance.nodes[5].GlobalPosition }, 0.85f);
		while (instance.entities[2].moving != null)
		{
			yield return null;
		}
		// The door sound is not awaited; the entity is freed 30 units later while it plays.
		coroutine = Coroutine.Start(LWDay1Events.DoorSound());
		elapsed = 0;
		while (elapsed < 30)
		{
			yield return null;
			elapsed += Main.deltaTime;
		}
		instance.entities[2].QueueFree();
		elapsed = 0;
		while (elapsed < 30)
		{
			yield return null;
			elapsed += Main.deltaTime;
		}
		// Kanako steps 30 px to the right of the player before the last text.
		Player.instance.followers[0].DoAutoMove(Player.entity.GlobalPosition + Vector2.Right * 30, 0.5f);
		while (Player.instance.followers[0].moving != null)
		{
			yield return null;
		}
		Player.entity.LookAt(Vector2.Right);
		TextSystem.GetText("SchoolEventDay2-13");
		while (TextSystem.instance.Visible)
		{
			yield return null;
		}
		Player.instance.ResetFollowStep();
		// Set last, so any later _Ready takes the restore branch instead of replaying the event.
		SaveFile.AddFlag(SaveFile.Flags.JuneRecessDay2);
		Player.entity.LookAt(Vector2.Down);
	}
	/// <summary>
	/// Adds a tile layer named "Foreground" and places tiles from atlas source 0 in column 8 on it,
	/// so those tiles draw over the passage to the hallway.
	/// </summary>
	public static void ShowForegroundPassageWHallway(LWDay2Events e)
	{
		// A negative position appends the layer, so it is the last index, which is then named.
		Room.current.tileMap.AddLayer(-1);
		TileMap tileMap = Room.current.tileMap;
		tileMap.SetLayerName(tileMap.GetLayersCount() - 1, "Foreground");
		// Finds the first layer named "Foreground"; if an earlier layer already has that name, the
		// tiles go there.
		int layer = Enumerable.Range(0, tileMap.GetLayersCount()).First(l => tileMap.GetLayerName(l) == "Foreground");
		Vector2I tileP = new Vector2I(8, 0);
		for (int i = 0; i <= 2; i++)
		{
			// For i = 0, 1, 2 this fills rows −1, 0 and 1 of column 8.
			tileMap.SetCell(layer, new Vector2I(tileP.X, (tileP.Y - 1) + i), 0, new Vector2I(5, (3 - i) + 0 - 8));
		}
		tileMap.SetCell(layer, new Vector2I(tileP.X, tileP.Y - 4), 0, new Vector2I(5, (3 - 3) + 0 - 8));
		tileMap.SetCell(layer, new Vector2I(tileP.X, tileP.Y + 1), 0, new Vector2I(6, 4));
	}
}
