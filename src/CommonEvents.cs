/*
 * Runs the game's scripted events as coroutines: instance methods can be started by name through
 * reflection, and static routines are reused by other events and rooms. DoEvent stops the party,
 * starts the routine as Main.inEvent and hands control to the text system; unless told not to, it
 * queues EndEvent, which pans the camera back to the player. Most routines show dialogue, wait
 * while TextSystem.instance is visible, and then branch on TextSystem.lastPrompt, where 0 is the
 * first choice. ReadLetter and WantedPoster share the static letterObj, the UI root of the letter
 * that is open.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;

public partial class CommonEvents : Node2D
{
	[Export] public Node2D[] nodes;
	[Export] public Entity[] entities;
	[Export] public Node[] others;

	/// <summary>
	/// Assigned in _Ready; DoEvent(string) creates a detached instance if no node has set it yet.
	/// </summary>
	public static CommonEvents instance;
	/// <summary>
	/// Root Control of the letter ReadLetter has open, or null once it closes; WantedPoster adds
	/// its arrows to it and frees it when switching posters.
	/// </summary>
	private static Node letterObj;
	private static readonly HashSet<Items.IDs> dontRemove = [ Items.IDs.FoxNecklace ];

	public override void _Ready() => instance = this;

	/// <summary>
	/// The routine starts before overridePlayer is set, and EndEvent is attached to its onEnd only
	/// when doEnd is true.
	/// </summary>
	public static void DoEvent(in IEnumerator @event, bool doEnd = true)
	{
		Party.StopMoving();
		Main.inEvent = Coroutine.Start(@event);
		TextSystem.overridePlayer = true;
		if (doEnd) Main.inEvent.onEnd += EndEvent;
	}
	/// <summary>
	/// Replaces Main.inEvent with the closing routine, so the event still counts as running until
	/// the camera pan finishes.
	/// </summary>
	public static void EndEvent() => Main.inEvent = Coroutine.Start(EndRoutine());
	/// <summary>
	/// Waits for the camera to finish panning to Player.entity, then optionally faces the
	/// controlled entity south.
	/// </summary>
	public static IEnumerator EndRoutine(bool doFacing = true, float camSpeed = 0.5f)
	{
		Coroutine pan = Coroutine.Start(CameraController.PanToObj(Player.entity, camSpeed, true, true, true));
		while (!pan.done) yield return null;

		if (doFacing) Player.instance.controlling.LookAt(Entity.Direction.South);
		// The follow step is reset only when the player is controlling the base entity.
		if (Player.entity == Player.instance.baseEntity)
			Player.instance.ResetFollowStep();
	}

	public static void DoEvent(string name)
	{
		Party.StopMoving();
		// The fallback instance is created with new() and is not added to the scene tree.
		if (instance == null) instance = new();
		// Looks up a public method by name through reflection; an unknown name throws. A method
		// that returns a routine runs as the current event, others (OpenStorage, ReturnToLWAnim)
		// act when called.
		if (instance.GetType().GetMethod(name).Invoke(instance, null) is IEnumerator e)
			Main.inEvent = Coroutine.Start(e);
	}

	/// <summary>
	/// Collects every poster whose flag requirement is met, gives it a portrait and a stamp, and
	/// opens the first one. Left and right inputs then switch between posters until the player
	/// closes the one being shown.
	/// </summary>
	public IEnumerator WantedPoster()
	{
		SaveFile.AddFlag(SaveFile.Flags.CheckedWantedPoster);
		Texture2D[] stamps = [
			GD.Load<Texture2D>("res://Sprites/Menus/Posters/wanted.tres"),
			GD.Load<Texture2D>("res://Sprites/Menus/Posters/caught.tres"),
			GD.Load<Texture2D>("res://Sprites/Menus/Posters/atlarge.tres"),
			GD.Load<Texture2D>("res://Sprites/Menus/Posters/dead.tres"),
		];

		List<Texts.Letters> posters = [];
		foreach (Entity.IDs id in Texts.posters.Keys)
		{
			Texts.Letters letter = Texts.posters[id];

			letter.sound = null;
			letter.backColor = new(0.8f, 0.7f, 0.6f);

			// A needFlag of None means the poster is always listed.
			if (letter.needFlag == SaveFile.Flags.None || SaveFile.HasFlag(letter.needFlag))
			{
				// Stamp indexes the stamps array, and the checks below set their precedence: dead
				// (3) beats caught (1), which beats missed (2), and otherwise the poster shows
				// wanted (0). For example, a poster with both deadFlag and captureFlag set shows
				// the dead stamp.
				int stamp = 0;
				if (SaveFile.HasFlag(letter.deadFlag)) stamp = 3;
				else if (SaveFile.current.apprehended.Contains(id) || SaveFile.HasFlag(letter.captureFlag)) stamp = 1;
				else if (SaveFile.HasFlag(letter.missFlag)) stamp = 2;

				// The portrait sits 60 pixels above the centre at 1.25x scale, and the stamp sits
				// at the centre.
				letter.sprites = [
					new() {
						tex = GD.Load<Texture2D>($"res://Sprites/Menus/Posters/{id}.tres"),
						pos = new(0, -60),
						scale = Vector2.One * 1.25f,
					},
					new() {
						tex = stamps[stamp],
						pos = new(0, 0),
					},
				];
				posters.Add(letter);
			}
		}

		// Needs at least one poster in the list, because the first one is opened directly.
		Coroutine reader = Coroutine.Start(ReadLetter(posters[0]), null, false, true);
		int index = 0;
		// Yields once before the loop, which then attaches arrows to letterObj.
		yield return null;

		Sprite2D[] arrows = new Sprite2D[2];
		float arrowAnim = 0;
		bool arrowBob = false;
		while (!reader.done)
		{
			// The arrows are children of letterObj, so they become invalid whenever that letter is
			// freed; they are rebuilt here on the next pass.
			if (!GodotObject.IsInstanceValid(arrows[0]))
				for (int i = 0; i < 2; i++)
					letterObj.AddChild(arrows[i] = new()
					{
						Texture = GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/Arrow.tres"),
						Position = new(i == 0 ? -110 : 110, -50),
						RotationDegrees = i == 0 ? 90 : -90,
					});
			
			arrowAnim += Main.deltaTime;
			// Toggles a one-pixel vertical offset each time the accumulated Main.deltaTime reaches
			// 60, which makes the arrows bob.
			if (arrowAnim >= 60f)
			{
				arrowBob = !arrowBob;
				for (int i = 0; i < 2; i++) arrows[i].Offset = new(0, (arrowBob ? 0 : 1));
				arrowAnim = 0;
			}

			int previous = index;
			// Steps the index one poster back or forward, and Main.Repeat keeps it within the
			// poster count.
			if (Input.IsActionJustPressed(Main.keys[2]))
				index = (int)Main.Repeat(index - 1, posters.Count);
			else if (Input.IsActionJustPressed(Main.keys[3]))
				index = (int)Main.Repeat(index + 1, posters.Count);
			if (previous != index)
			{
				// Stopping the reader skips ReadLetter's own cleanup, so the old letter UI and its
				// arrows are freed here before the new letter opens. The outer loop ends only when
				// the reader that is current finishes.
				Coroutine.Stop(reader);

				letterObj.QueueFree();
				reader = Coroutine.Start(ReadLetter(posters[index]));
			}

			yield return null;
		}
	}

	/// <summary>
	/// Plays the knock, waits for it to stop, pauses 30 units of Main.deltaTime, then shows the
	/// dialogue and waits until it closes. The two routines below follow the same steps with
	/// different text keys.
	/// </summary>
	public IEnumerator LockedDoorKnock()
	{
		AudioStreamPlayer knock = Audio.PlaySound("snd_knock_ch1.wav");
		yield return null;
		while (knock.Playing) yield return null;
		for (float i = 0; i < 30; i += Main.deltaTime)
			yield return null;

		string key = "LockedDoor";
		TextSystem.GetText(key);
		while (TextSystem.instance.Visible)
			yield return null;
	}

	/// <summary>
	/// Returns void, so a DoEvent(string) call to this method opens the menu immediately and does
	/// not start an event.
	/// </summary>
	public static void OpenStorage()
	{
		CameraController.instance.contents.AddChild(GD.Load<PackedScene>("res://Objects/UI/StorageMenu.tscn").Instantiate());
	}

	public IEnumerator LockedDoorKnockNoResponse()
	{
		AudioStreamPlayer knock = Audio.PlaySound("snd_knock_ch1.wav");
		yield return null;
		while (knock.Playing) yield return null;
		for (float i = 0; i < 30; i += Main.deltaTime)
			yield return null;

		string key = "NoResponse";
		TextSystem.GetText(key);
		while (TextSystem.instance.Visible)
			yield return null;
	}

	public IEnumerator LockedDoorBearingTown()
	{
		AudioStreamPlayer knock = Audio.PlaySound("snd_knock_ch1.wav");
		yield return null;
		while (knock.Playing) yield return null;
		for (float i = 0; i < 30; i += Main.deltaTime)
			yield return null;

		string key = "SchoolDWScaredGuy";
		TextSystem.GetText(key);
		while (TextSystem.instance.Visible)
			yield return null;
	}

	/// <summary>
	/// The Kanako condition is worked out once at the start, so setting KanakoPhoneEvent later does
	/// not affect this run. A later call skips the Kanako lines.
	/// </summary>
	public IEnumerator PhoneEvent()
	{
		bool kanako = SaveFile.current.flags.Contains(SaveFile.Flags.KanakoFollowing) &&
			!SaveFile.current.flags.Contains(SaveFile.Flags.KanakoPhoneEvent) &&
			!SaveFile.current.flags.Contains(SaveFile.Flags.WeirdStart);
		// The Alt variants are used when Kanako is following but Cole is not in the party.
		bool noColeKanako = SaveFile.HasFlag(SaveFile.Flags.KanakoFollowing) && !SaveFile.HasFlag(SaveFile.Flags.ColeInParty);

		string key;

		if (kanako)
		{
			key = noColeKanako ? "KanakoPhoneEvent1Alt" : "KanakoPhoneEvent1";
			TextSystem.GetText(key);
			while (TextSystem.instance.Visible) yield return null;
		}

		Audio.PlaySound("snd_phone.wav");
		float musicVolume = Audio.music.VolumeDb;
		// Mutes the music by converting a linear volume of 0 to decibels; the saved level is
		// restored after the first phone text closes.
		Audio.music.VolumeDb = Mathf.LinearToDb(0);

		key = "PhoneTry1";
		TextSystem.GetText(key);
		while (TextSystem.instance.Visible)
			yield return null;

		Audio.music.VolumeDb = musicVolume;

		if (kanako)
		{
			key = noColeKanako ? "KanakoPhoneEvent2Alt" : "KanakoPhoneEvent2";
			TextSystem.GetText(key);
			SaveFile.AddFlag(SaveFile.Flags.KanakoPhoneEvent);
		}
		else
		{
			key = "PhoneTry2";
			TextSystem.GetText(key);
		}

		// A single wait covers whichever of the two dialogues was opened.
		while (TextSystem.instance.Visible)
			yield return null;
	}

	/// <summary>
	/// Moves the entity along a quadratic Bezier arc whose control point is horizontally halfway
	/// and height pixels above the higher endpoint, since smaller Y is higher. For example, start
	/// (0,100), pos (40,60) and height 40 give mid (20,20).
	/// </summary>
	public static IEnumerator EntityJump(Entity entity, Vector2 pos, float frames = 45, string sound = "snd_cardrive.wav", string anim = "Spin", float height = 40, bool shakeOnEnd = true, float shakeTime = 7, float shakeIntensity = 1)
	{
		Vector2 start = entity.GlobalPosition;
		Vector2 mid = new(start.Lerp(pos, 0.5f).X, -height + Mathf.Min(start.Y, pos.Y));
		
		// A null or empty sound name skips the sound.
		if (sound?.Length > 0) Audio.PlaySound(sound);
		entity.anim.Play(anim);

		// The loop leaves before progress reaches 1, so the position is snapped to pos after it.
		for (float i = 0; i < frames; i += Main.deltaTime)
		{
			float progress = i / frames;
			entity.GlobalPosition = Common.Beizier(start, mid, pos, progress);
			yield return null;
		}

		entity.GlobalPosition = pos;
		entity.UpdateAnim(true);
		if (shakeOnEnd)
		{
			CameraController.Shake(shakeTime, shakeIntensity);
			Audio.PlaySound("snd_screenshake.wav");
		}
		yield break;
	}

	/// <summary>
	/// Jitters obj by up to ±freq on each axis around pos, which defaults to the position when the
	/// routine starts. At the end it puts obj back at pos.
	/// </summary>
	public static IEnumerator ShakeObj(Node2D obj, float time, Vector2 freq, Vector2? pos = null)
	{
		pos ??= obj.GlobalPosition;
		// With a time of -1 the loop never ends, so the caller has to stop the coroutine, and obj
		// is left at its last offset.
		if (time == -1f)
		{
			while (true)
			{
				obj.GlobalPosition = pos.Value + new Vector2(Main.RandomRange(-freq.X, freq.X), Main.RandomRange(-freq.Y, freq.Y));
				yield return null;
			}
		}

		for (float i = 0; i < time; i += Main.deltaTime)
		{
			obj.GlobalPosition = pos.Value + new Vector2(Main.RandomRange(-freq.X, freq.X), Main.RandomRange(-freq.Y, freq.Y));

			yield return null;
		}

		obj.GlobalPosition = pos.Value;
		yield break;
	}

	/// <summary>
	/// Starts the return to the light world directly as Main.inEvent, because DoEvent(string) only
	/// starts methods that return a routine.
	/// </summary>
	public void ReturnToLWAnim() => Main.inEvent = Coroutine.Start(DarkWorldTransition.ReturnToLW());

	public IEnumerator BallJunkToss()
	{
		string toss = "BallJunkTossDiag";
		TextSystem.GetText(toss);
		while (TextSystem.instance.Visible) yield return null;

		// The first choice discards the Ball of Junk and clears every dark-world armor, item and
		// weapon list.
		if (TextSystem.lastPrompt == 0)
		{
			SaveFile.current.lwItems.Remove(Items.IDs.BallOfJunk);
			SaveFile.current.dwArmor.Clear();
			SaveFile.current.dwItems.Clear();
			SaveFile.current.dwWeapon.Clear();
		}
		yield break;
	}

	/// <summary>
	/// The loop condition is &lt;=, and after the loop the node is snapped to end however the steps
	/// fall.
	/// </summary>
	public static IEnumerator BeizierMove(Node2D node, Vector2 start, Vector2 mid, Vector2 end, float time)
	{
		for (float i = 0; i <= time; i += Main.deltaTime)
		{
			node.GlobalPosition = Common.Beizier(start, mid, end, i / time);
			yield return null;
		}
		node.GlobalPosition = end;
		yield break;
	}

	/// <summary>
	/// Asks whether to toss the light-world item at LWMenu.lastItem, putting its name in place of
	/// [ITEM] in the first text block.
	/// </summary>
	public IEnumerator GenericToss()
	{
		string toss = "TossItem";
		Texts.TextBlock[] text = Texts.GetDiagClone(toss);

		// The name is read before removal so the confirmation text can still use it.
		string itemName = Texts.items[SaveFile.current.lwItems[LWMenu.lastItem]].name;

		text[0].text = text[0].text.Replace("[ITEM]", itemName);

		TextSystem.SingleText(text);
		while (TextSystem.instance.Visible) yield return null;

		if (TextSystem.lastPrompt == 0)
		{
			// Removes by the same index, so LWMenu.lastItem must still point to the item that was
			// named.
			SaveFile.current.lwItems.RemoveAt(LWMenu.lastItem);

			toss = "TossItem2";
			text = Texts.GetDiagClone(toss);

			text[0].text = text[0].text.Replace("[ITEM]", itemName);

			TextSystem.SingleText(text);
			while (TextSystem.instance.Visible) yield return null;
		}
		yield break;
	}

	/// <summary>
	/// Turns the entity through down, right, up and left in that order, or the reverse with a
	/// direction of -1. Each facing is held for delay units plus one more frame. It never ends on
	/// its own; FallHole stops it.
	/// </summary>
	public static IEnumerator SpinEntity(Entity entity, float delay = 5, int direction = 1)
	{
		Vector2[] dir = [Vector2.Down, Vector2.Right, Vector2.Up, Vector2.Left];
		int current = 0;

		while (true)
		{
			entity.LookAt(dir[current]);
			current = (int)Main.Repeat(current + direction, dir.Length);

			for (float i = 0; i < delay; i += Main.deltaTime)
				yield return null;
			yield return null;
		}
	}

	/// <summary>
	/// Shows five sky banners, each kept for its entry in times, then the day-complete text, the
	/// end music and the HP drain. It finishes with the warp-back text and the return to the light
	/// world. day is 1-based: day 1 reads index 0 of each day-indexed array.
	/// </summary>
	public static IEnumerator DayAnim(int day)
	{
		float[] times = [20, 15, 65, 75, 5];

		int i = 0;
		while (i < times.Length)
		{
			Node2D sky = new()
			{
				GlobalPosition = new(0, -172),
				ZIndex = 999
			};

			for (int j = 0; j < 2; j++)
				sky.AddChild(new Sprite2D()
				{
					Texture = GD.Load<Texture2D>($"res://Sprites/HUD/Day1/Day{day}Win{j}.tres"),
					Vframes = 1,
					Hframes = 3,
					Centered = false,
					Position = new(j == 0 ? 0 : sky.GetChild<Sprite2D>(0).Texture.GetWidth() / 3, 0)
				});
			CameraController.instance.contents.AddChild(sky);
			Tween slide = sky.CreateTween();
			// The tween runs for 40 seconds, but the banner is freed after times[i], whichever
			// comes first.
			slide.TweenProperty(sky, "position", new Vector2(0, 20), 40).SetEase(Tween.EaseType.InOut);
			yield return Coroutine.Wait(times[i]);

			sky.QueueFree();
			i++;
		}

		Texts.TextBlock text = Texts.GetTextClone("DayComplete");

		text.tags[2] = DarkWorldTransition.transitionTags[day - 1];
		text.tags[4] = DarkWorldTransition.charCutsceneDark[day - 1];

		text.Open(false);
		while (text.open) yield return null;

		foreach (Audio.AudioBlock track in DarkWorldTransition.endMusic)
		{
			// Tracks whose file name contains "complete" are played as sounds and the rest replace
			// the music. Each waits until Audio.routine has no next step before the following
			// track starts.
			if (track.file.Contains("complete", StringComparison.OrdinalIgnoreCase)) Audio.PlaySound(track, 1, 1, false);
			else Audio.ChangeMusic(track, 2);

			while (Audio.routine.next != null) yield return null;
		}

		for (float w = 0; w < 20; w += Main.deltaTime)
			yield return null;

		// The base entity's hp is tweened down by the day's damage value over 1.8 seconds with a
		// sine curve.
		int targetHP = Player.instance.baseEntity.hp - DarkWorldTransition.dmgValues[day - 1];
		Tween hpMove = Player.instance.baseEntity.CreateTween().SetTrans(Tween.TransitionType.Sine);
		hpMove.TweenProperty(Player.instance.baseEntity, "hp", targetHP, 1.8f);
		hpMove.Play();

		while (hpMove.IsRunning()) yield return null;

		text = Texts.GetTextClone("WarpBack");

		// The room name comes from LWMenu.rooms[day + 3], so day 1 reads entry 4.
		text.tags[4] = LWMenu.rooms[day + 3][1];

		TextSystem.SingleText([text]);
		while (TextSystem.instance.Visible) yield return null;

		yield return DarkWorldTransition.ReturnToLW(Main.colorWhite, Main.colorBlack);
	}

	/// <summary>
	/// Flashes the screen red the given number of times, each flash fading in and out over
	/// frames.
	/// </summary>
	public static IEnumerator RedBorderFlash(int times, int frames)
	{
		for (int i = 0; i < times; i++)
		{
			yield return CameraController.WaitTransition(new Color(Main.colorRed, 0.5f), frames, null, new Color(Main.colorRed, 0));
			yield return CameraController.WaitTransition(new Color(Main.colorRed, 0), frames);
		}
	}

	/// <summary>
	/// Builds a trading-card letter for Items.lastUsed from its picture, the card background and a
	/// caption from Texts.common. An item not listed leaves the sprites unset and the default
	/// background.
	/// </summary>
	public static IEnumerator ItemOpenLetter()
	{
		Texts.Letters letter = new()
		{
			sound = null,
			text = "\n\n\n\n\n\n\n\n\n\n\n",
		};

		Items.IDs used = Items.lastUsed;
		switch (used)
		{
			case Items.IDs.TradingCard1:
				letter.sprites = [
					new() {
						tex = GD.Load<Texture2D>("res://Sprites/Menus/Letters/penilla.png"),
						pos = new(),
						scale = Vector2.One * 2.5f,
					}
				];
				letter.back = GD.Load<Texture2D>("res://Sprites/Menus/Letters/cardBG.png");
				letter.text += "[center][color=white]" + Texts.common[186];
				break;
			case Items.IDs.TradingCard2:
				letter.sprites = [
					new() {
						tex = GD.Load<Texture2D>("res://Sprites/Menus/Letters/frostermit.png"),
						pos = new(),
						scale = Vector2.One * 2,
					}
				];
				letter.back = GD.Load<Texture2D>("res://Sprites/Menus/Letters/cardBG.png");
				letter.text += "[center][color=white]" + Texts.common[187];
				break;
			case Items.IDs.TradingCard3:
				letter.sprites = [
					new() {
						tex = GD.Load<Texture2D>("res://Sprites/Menus/Letters/sirslither.png"),
						pos = new(),
						scale = Vector2.One * 2,
					}
				];
				letter.back = GD.Load<Texture2D>("res://Sprites/Menus/Letters/cardBG.png");
				letter.text += "[center][color=white]" + Texts.common[188];
				break;
			case Items.IDs.TradingCard4:
				letter.sprites = [
					new() {
						tex = GD.Load<Texture2D>("res://Sprites/Menus/Letters/sousborg.png"),
						pos = new(),
						scale = Vector2.One * 1.5f,
					}
				];
				letter.back = GD.Load<Texture2D>("res://Sprites/Menus/Letters/cardBG.png");
				letter.text += "[center][color=white]" + Texts.common[189];
				break;
			case Items.IDs.TradingCard5:
				letter.sprites = [
					new() {
						tex = GD.Load<Texture2D>("res://Sprites/Menus/Letters/ceroba.png"),
						pos = new(),
						scale = Vector2.One * 1.75f,
					}
				];
				letter.back = GD.Load<Texture2D>("res://Sprites/Menus/Letters/cardBG.png");
				letter.text += "[center][color=white]" + Texts.common[190];
				break;
		}

		yield return ReadLetter(letter);
	}

	/// <summary>
	/// Opens a letter panel under the camera and lets the player scroll it until Confirm or the key
	/// at index 5 is pressed. A null letter is looked up by id. The id is added to readLetters even
	/// when a letter is passed with the default None.
	/// </summary>
	public static IEnumerator ReadLetter(Texts.Letters letter, SaveFile.Letters id = SaveFile.Letters.None)
	{
		Party.StopMoving();
		letter ??= Texts.letters[id];
		SaveFile.current.readLetters.Add(id);

		if (letter.sound != null) Audio.PlaySound(letter.sound, letter.soundVol);

		CameraController cc = CameraController.instance;
		Control letterUI = GD.Load<PackedScene>("res://Objects/UI/Letter.tscn").Instantiate<Control>();
		cc.AddChild(letterUI);

		NinePatchRect back = letterUI.GetChild<NinePatchRect>(0);
		letterObj = letterUI;

		if (letter.back != null) back.Texture = letter.back;
		back.SelfModulate = letter.backColor;

		RichTextLabel text = letterUI.GetChild<RichTextLabel>(1);
		text.Text = letter.text;

		if (letter.sprites?.Length > 0)
		{
			for (int i = 0; i < letter.sprites.Length; i++)
				letterUI.AddChild(new Sprite2D()
				{
					Texture = letter.sprites[i].tex,
					Position = letter.sprites[i].pos,
					Scale = letter.sprites[i].scale == Vector2.Zero ? Vector2.One : letter.sprites[i].scale,
				});
		}

		int lines = text.GetLineCount();
		// The panel is 220 pixels wide and 20 pixels taller per line plus 10; for example, 5 lines
		// give a height of 110.
		back.Size = new(220, 20 * lines + 10);

		int scroll = 0;
		// The pause comes before input is checked, so a press that is still just-pressed from
		// opening the letter does not close it at once.
		for (float i = 0; i < 10; i += Main.deltaTime) yield return null;
		while (!(Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]) || Input.IsActionJustPressed(Main.keys[5])))
		{
			if (Input.IsActionJustPressed(Main.keys[0]))
			{
				if (scroll > 0) scroll -= 20;
			}
			else if (Input.IsActionJustPressed(Main.keys[1]))
			{
				// Scrolls in 20-pixel steps and only while scroll is below half the panel height.
				// With a height of 110 it stops at 60, because 60 is not below 55.
				if (scroll < back.Size.Y / 2) scroll += 20;
			}
			letterUI.Position = new(0, -scroll);
			yield return null;
		}

		// Runs only when the player closes the letter; WantedPoster, which stops its reader early,
		// frees the letter itself.
		letterUI.QueueFree();
		letterObj = null;

		yield break;
	}

	/// <summary>
	/// If the room's temporary WaterFilled flag is set, the gun is refilled at once. Otherwise the
	/// player is asked, and the first choice fills it and sets that flag. Filling sets waterBullet
	/// back to the room's waterBullets count.
	/// </summary>
	public IEnumerator WaterFill()
	{
		if (Room.current.tempFlags.Contains("WaterFilled"))
		{
			Audio.PlaySound("snd_switchpull_n.wav");
			for (float i = 0; i < 40; i += Main.deltaTime) yield return null;

			Audio.PlaySound("snd_mercyadd.wav");
			Room.current.waterBullet = Room.current.waterBullets;
			Room.UpdateWaterBulletUI();
			BattleDR.ShowFloatingText(Texts.common[55], Player.instance.controlling.GlobalPosition + Vector2.Left * 16);
		}
		else
		{
			string key = "WaterFill";
			TextSystem.GetText(key);
			while (TextSystem.instance.Visible)
				yield return null;

			if (TextSystem.lastPrompt == 0)
			{
				Audio.PlaySound("snd_switchpull_n.wav");
				for (float i = 0; i < 40; i += Main.deltaTime) yield return null;

				Audio.PlaySound("snd_won.wav");
				key = "GunFilledWater";
				TextSystem.GetText(key);
				while (TextSystem.instance.Visible)
					yield return null;

				Room.current.waterBullet = Room.current.waterBullets;
				Room.UpdateWaterBulletUI();
				Room.current.tempFlags.Add("WaterFilled");
			}
		}
	}

	/// <summary>
	/// Shows the blocking message, walks the controlled entity to pos, and resets the follow step
	/// once it arrives.
	/// </summary>
	public static IEnumerator Blocker(string mes, Vector2 pos)
	{
		TextSystem.GetText(mes);
		while (TextSystem.instance.Visible)
			yield return null;

		Player.instance.controlling.DoAutoMove(pos, 0.75f, Entity.Animations.Walk, Entity.Animations.Idle);
		while (Player.instance.controlling.moving != null) yield return null;

		Player.instance.ResetFollowStep();
	}

	/// <summary>
	/// bullet is a child of the bullet object; its parent is the node that is placed and freed.
	/// </summary>
	public static void DestroyWaterBullet(Node bullet)
	{
		Audio.PlaySound("snd_bomb.wav");
		Main.Particle("WaterBurst", bullet.GetParent<Node2D>().GlobalPosition, 1);

		bullet.GetParent().QueueFree();
		Player.instance.allowSwitchWithBullet = false;
	}

	/// <summary>
	/// BodyEntered handler that ShootWater attaches; it ignores other and frees whatever bullet the
	/// player holds.
	/// </summary>
	public static void WaterBulletHitWall(Node other)
	{
		Main.Particle("WaterBurst", Player.instance.bullet.GlobalPosition, 1);
		Player.instance.bullet.QueueFree();
	}

	/// <summary>
	/// Only one water bullet can exist: if one is still valid, input is given back and nothing is
	/// fired.
	/// </summary>
	public static IEnumerator ShootWater()
	{
		if (GodotObject.IsInstanceValid(Player.instance.bullet))
		{
			Player.instance.canInput = true;
			yield break;
		}

		Party.StopMoving();
		yield return null;

		Vector2 offset;
		bool flipZ = false;

		switch (Player.entity.direction)
		{
			case Entity.Direction.South:
				Player.entity.anim.Play("ShootDown");
				offset = new Vector2(7, -16);
				Player.instance.lastDelta = Vector2.Down;
				flipZ = true;
				break;
			case Entity.Direction.North:
				Player.entity.anim.Play("ShootUp");
				offset = new Vector2(-7, -16);
				Player.instance.lastDelta = Vector2.Up;
				break;
			default:
				Player.entity.anim.Play("ShootSide");

				// Side shots invert FlipH and then aim by the new value. For example, a sprite
				// with FlipH false becomes flipped and fires left.
				Player.entity.sprite.FlipH = !Player.entity.sprite.FlipH;
				if (Player.entity.sprite.FlipH)
				{
					offset = new Vector2(-16, -16);
					Player.instance.lastDelta = Vector2.Left;
				}
				else
				{
					offset = new Vector2(16, -16);
					Player.instance.lastDelta = Vector2.Right;
				}
				break;
		}

		Room.current.waterBullet--;
		Room.UpdateWaterBulletUI();

		MoveAhead bullet = GD.Load<PackedScene>("res://Objects/Bullets/WaterBullet.tscn").Instantiate<MoveAhead>();
		bullet.GetChild<Area2D>(1).BodyEntered += WaterBulletHitWall;
		// Clears the player's bullet state through ResetWaterBullet whenever the bullet leaves the
		// tree.
		bullet.TreeExiting += Player.instance.ResetWaterBullet;

		Room.current.AddChild(bullet);
		Player.instance.bullet = bullet;

		// Downward shots are drawn above the player for 25 units, then set back to ZIndex 0 if the
		// bullet still exists.
		if (flipZ) bullet.ZIndex = 1;
		// For example, facing right the bullet starts at the player's position plus (1.2,0) plus
		// (16,-16), which is (17.2,-16) away.
		Vector2 pos = Player.entity.GlobalPosition + Player.instance.lastDelta * 1.2f + offset;

		bullet.GlobalPosition = pos;
		bullet.speed = Player.instance.lastDelta * 2.5f;

		for (float i = 0; i < 25; i += Main.deltaTime)
			yield return null;

		if (GodotObject.IsInstanceValid(bullet))
			bullet.ZIndex = 0;

		Player.entity.UpdateAnim(true);
		Player.entity.currentAnim = Entity.Animations.Walk;
		yield break;
	}

	/// <summary>
	/// Runs once per flag: later calls return before the shake, the sound or any change to
	/// eventPointers.
	/// </summary>
	public static void OpenBridge(SaveFile.Flags flag, int collider = 1, int bridge = 0)
	{
		if (SaveFile.HasFlag(flag)) return;
		SaveFile.AddFlag(flag);
		
		CameraController.Shake(30f, 2f);
		Audio.PlaySound("snd_impact_ch1.wav");
		// Frees the collider pointer and activates the bridge pointer, both chosen by index.
		Room.current.eventPointers[collider].QueueFree();
		Main.SetActive(Room.current.eventPointers[bridge], true);
	}

	/// <summary>
	/// Each entity jumps in turn, and each jump finishes before the next starts. With loop set, the
	/// sequence repeats until the coroutine is stopped.
	/// </summary>
	public static IEnumerator SequentialEntityJump(Entity[] entities, AudioStream sound = null, string anim = null, string endAnim = null, bool loop = false)
	{
		do
		{
			for (int i = 0; i < entities.Length; i++)
			{
				if (sound != null) Audio.PlaySound(sound);
				yield return entities[i].Jump(20, 15, anim, endAnim);
			}
		}
		while (loop);

		yield break;
	}

	/// <summary>
	/// Uses the last checked object as the hole, and the overload below takes that object's first
	/// child as the exit point.
	/// </summary>
	public static IEnumerator FallHoleBasic()
	{
		yield return FallHole(Check.last);
	}

	public static IEnumerator FallHole(Node2D caller)
	{
		yield return FallHole(caller, caller.GetChild<Node2D>(0));
	}

	/// <summary>
	/// After the prompt, the first choice turns off party colliders and pulls everyone toward entry
	/// for 20 units. The player then spins and drops to the exit's Y while the followers stay
	/// hidden. Finally the player lands, followers rejoin unless the party is split, and colliders
	/// come back on.
	/// </summary>
	public static IEnumerator FallHole(Node2D entry, Node2D exit)
	{
		yield return TextSystem.Routine("FallHolePrompt");
		if (TextSystem.lastPrompt == 0)
		{
			Party.UpdateFollowerEntities();
			Entity[] partyEntities = Party.GetPartyEntities(false);

			Party.ChangeCollider(false);
			for (float i = 0; i <= 20; i += Main.deltaTime)
			{
				for (int j = 0; j < partyEntities.Length; j++)
					partyEntities[j].GlobalPosition = partyEntities[j].GlobalPosition.Lerp(entry.GlobalPosition, Main.deltaTime * 0.1f);
				yield return null;
			}

			Audio.PlaySound("snd_fall2.wav");
			Coroutine spin = Coroutine.Start(SpinEntity(Player.entity));
			for (int i = 1; i < partyEntities.Length; i++)
				partyEntities[i].Visible = false;
			Player.entity.Modulate = Main.colorTransparent;
			// The player falls 3 pixels per deltaTime unit; if exit is already at or above the
			// player, the loop ends on its first pass.
			while (true)
			{
				Player.entity.GlobalPosition += 3 * Main.deltaTime * Vector2.Down;
				if (Player.entity.GlobalPosition.Y >= exit.GlobalPosition.Y)
					break;

				yield return null;
			}

			Coroutine.Stop(spin, false);
			Player.entity.Modulate = Main.colorWhite;

			Player.entity.ShakeAnimChange("LandDW", 10, 1, "snd_grab.wav");
			yield return Coroutine.Wait(30);
			Player.entity.anim.Play("SouthIdleDW");
			
			if (!Player.instance.splitParty)
				Party.TeleportFollowers();
			for (int i = 1; i < partyEntities.Length; i++)
				partyEntities[i].Visible = true;

			Player.instance.ResetFollowStep();
			Party.ChangeCollider();
		}
	}

	public static IEnumerator PickItemSimple(string text, Node2D obj)
	{
		yield return TextSystem.Routine(text);
		obj.QueueFree();
	}

	/// <summary>
	/// Opens the door, then moves the leader toward partyPos shifted by partyY along the travel
	/// direction. Followers snap to the marker children of partyPos, and the side pieces return to
	/// the positions recorded from sides. Finally it closes the door and waits for the ding.
	/// partyPos must have six children and sides five.
	/// </summary>
	public static IEnumerator ElevatorRoom(AnimationPlayer door, AnimationPlayer sideDir, Node2D partyPos, Node2D sides, bool up = true, float spd = 5, float partyY = -40, bool elevGame = false)
	{
		sideDir.Play("Down");
		// When partyPos is below y 40 nothing is animated; only the follow step is reset.
		if (partyPos.GlobalPosition.Y > 40)
		{
			Player.instance.ResetFollowStep();
			yield break;
		}

		// ping
		AudioStreamPlayer ping = Audio.PlaySound("snd_elev_ding_ch1.wav");

		// party standing with animations
		door.Play("Open");

		Vector2[] positions = new Vector2[6];
		for (int i = 0; i < 6; i++) positions[i] = partyPos.GetChild<Node2D>(i).GlobalPosition;

		Vector2[] sidePos = new Vector2[5];
		for (int i = 0; i < 5; i++) sidePos[i] = sides.GetChild<Node2D>(i).GlobalPosition;
		float diff = sidePos[0].Y - sidePos[1].Y;

		Vector2 dir = up ? Entity.dirVectors[Entity.Direction.North] : Entity.dirVectors[Entity.Direction.South];
		Entity[] party = [.. Party.GetPartyEntities(false)];

		Vector2 partyGoal = partyPos.GlobalPosition + dir * partyY;
		float goalY = sidePos[0].Y + dir.X * diff;

		// Exact equality works because MoveToward lands on the goal once it is within one step.
		while (party[0].GlobalPosition.Y != partyGoal.Y)
		{
			party[0].GlobalPosition = party[0].GlobalPosition.MoveToward(partyGoal, spd * Main.deltaTime);

			// Indexes party[0] through party[5], so the party array needs six entries whenever the
			// check passes.
			for (int i = 0; i < 6; i++)
				if ((int)System.Math.Abs(party[0].GlobalPosition.Y) - (int)System.Math.Abs(positions[i].Y) <= dir.Y * diff)
					party[i].GlobalPosition = positions[i];

			if ((int)System.Math.Abs(sideDir.GetChild<Node2D>(0).GlobalPosition.Y) - (int)System.Math.Abs(goalY) <= dir.Y * diff)
				for (int i = 0; i < 5; i++)
					sideDir.GetChild<Node2D>(i).GlobalPosition = sidePos[i];

			yield return null;
		}
		for (int i = 1; i < party.Length; i++)
			party[i].GlobalPosition = positions[i];
		while (sideDir.GetChild<Node2D>(0).GlobalPosition.Y != goalY)
		{
			for (int i = 0; i < 5; i++)
				sideDir.GetChild<Node2D>(i).GlobalPosition = sideDir.GetChild<Node2D>(i).GlobalPosition.MoveToward(sidePos[i], spd * Main.deltaTime);
			yield return null;
		}
		for (int i = 0; i < 5; i++)
			sideDir.GetChild<Node2D>(i).GlobalPosition = sidePos[i];

		door.PlayBackwards("Open");
		yield return null;
		while (door.IsPlaying()) yield return null;

		// party standing idle
		while (GodotObject.IsInstanceValid(ping) && ping.Playing)
			yield return null;

		// In the elevator game the archived party is restored and the archive emptied.
		if (elevGame)
		{
			Party.ChangeParty(Player.instance.archive);
			Player.instance.archive.Clear();
		}
		Player.instance.ResetFollowStep();
	}

	public IEnumerator SodaDrink()
	{
		Audio.PlaySound("snd_swallow_ch1.wav");

		// Swaps the soda flags and lowers the Kanako counter before the text plays.
		SaveFile.AddFlag(SaveFile.Flags.DrankMineSoda);
		SaveFile.current.flags.Remove(SaveFile.Flags.MinesGotSoda);
		SaveFile.current.values[SaveFile.kanakoCounter]--;

		yield return TextSystem.Routine("DrinkSodaEvent");
	}

	/// <summary>
	/// The prompt answer indexes four parallel arrays of room, spawn position and facing, so it
	/// must be between 0 and 3. Picking the current room only shows a message. Otherwise the screen
	/// fades to black and the room loads with the vent sound on the Reverb bus. Once the music
	/// routine is done and the sound is freed, the room music starts and the screen fades back in.
	/// </summary>
	public IEnumerator C2BalloonTrip()
	{
		yield return TextSystem.Routine("BalloonPrompt");
		Room.IDs[] rooms = [
			Room.IDs.ChujinDWArchiveOutside,
			Room.IDs.ChujinDWUpstairsSpireOutside,
			Room.IDs.ChujinDWUpstairsBalloons,
			Room.IDs.ChujinDWUpstairsPort,
		];
		Vector2[] pos = [
			new(0, 100),
			new(244, -24),
			new(-360, -384),
			new(-86, 0),
		];
		Entity.Direction[] dir = [
			Entity.Direction.North,
			Entity.Direction.East,
			Entity.Direction.South,
			Entity.Direction.West,
		];

		if (Room.current.id == rooms[TextSystem.lastPrompt])
			yield return TextSystem.Routine("MagicDoorAlready");
		else
		{
			CameraController.Transition(Main.colorBlack);
			while (!CameraController.transitionRoutine.done) yield return null;
			yield return null;

			Audio.ChangeMusic();
			AudioStreamPlayer effect = Audio.PlaySound("snd_steamworks_13_vent.wav", 1.1f, 0.9f);
			effect.Bus = "Reverb";

			Room.LoadRoom(rooms[TextSystem.lastPrompt], true);
			Party.SetPosition(pos[TextSystem.lastPrompt]);
			Party.LookAt(dir[TextSystem.lastPrompt]);

			while (!Audio.routine.done || GodotObject.IsInstanceValid(effect)) yield return null;
			Room.current.DoMusic();

			CameraController.Transition(Main.colorClearB);
			while (!CameraController.transitionRoutine.done) yield return null;
			Player.instance.ResetFollowStep();
		}
	}

	public static IEnumerator HatAdjust()
	{
		Player.entity.FlipSprite(false);
		Player.entity.anim.Play("HatAdjustDW");
		yield return Coroutine.Wait(80);
		Player.entity.anim.Play("SouthIdleDW");
	}

	/// <summary>
	/// parent defaults to Room.current. The new particle is the parent's last child, and the shake
	/// runs only when shakeIntensity is above 0.
	/// </summary>
	public static Node2D BadExplosion(in Vector2 pos, float scale = 1, Node parent = null, float shakeTime = 20, float shakeIntensity = 2)
	{
		parent ??= Room.current;
		parent.AddChild(GD.Load<PackedScene>("res://Objects/Particles/BadExplosion.tscn").Instantiate<Node2D>());
		Node2D particle = parent.GetChild<Node2D>(parent.GetChildCount() - 1);

		particle.Scale = Vector2.One * scale;
		particle.GlobalPosition = pos;

		if (shakeIntensity > 0) CameraController.Shake(shakeTime, shakeIntensity);

		return particle;
	}

	/// <summary>
	/// On the first choice the node is freed and a second dialogue keyed text plus "Get" plays, for
	/// example "Key" becomes "KeyGet". The key item and the flag are added only after that dialogue
	/// ends.
	/// </summary>
	public static IEnumerator PickItemEvent(Node node, SaveFile.Flags flag, Items.IDs item, string text)
	{
		yield return TextSystem.Routine(text);
		if (TextSystem.lastPrompt == 0)
		{
			node.QueueFree();
			Audio.PlaySound("snd_item_ch1.wav");

			yield return TextSystem.Routine(text + "Get");
			Items.AddItem(item, Items.Type.Key);
			SaveFile.AddFlag(flag);
		}
		yield break;
	}

	public static IEnumerator KnockDoorSound()
	{
		AudioStreamPlayer knock = Audio.PlaySound("snd_knock_ch1.wav");
		while (GodotObject.IsInstanceValid(knock)) yield return null;
		yield return Coroutine.Wait(30);
		yield break;
	}

	/// <summary>
	/// Makes a square warning 40 pixels per unit of size, so size 1.5 gives 60 by 60.
	/// </summary>
	public static Control WarningSize(PackedScene prefab, Node parent, Vector2 pos, float size)
	{
		return WarningSize(prefab, parent, pos, Vector2.One * 40 * size);
	}
	public static Control WarningSize(PackedScene prefab, Node parent, Vector2 pos, Vector2 size)
	{
		// The new instance is read back as the parent's last child. Its first child is sized and
		// centred on the warning's origin, so a size of (60,60) is placed at (-30,-30).
		parent.AddChild(prefab.Instantiate<Control>());

		Control warning = parent.GetChild<Control>(parent.GetChildCount() - 1);
		warning.GlobalPosition = pos;

		Control piece = warning.GetChild<Control>(0);
		piece.Size = size;
		piece.Position = piece.Size / -2;

		return warning;
	}
}
