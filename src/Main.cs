/*
 * Sets up the game's shared state when this node enters the tree: invariant culture, window sync,
 * static handles to the world, scene tree and RNG, a one-second play clock, the player controller,
 * a fresh save file, party, settings, texts and the music player. After that, _PhysicsProcess and
 * _Process drive the Coroutine loop each frame, clear a finished event and hand input back to the
 * player, and check the global hotkeys. The static helpers for particles, prefabs, direction
 * input, wrapping and random numbers use instance and random, so _EnterTree must have run first.
 */
using Godot;
using System;
using System.Collections.Frozen;
using System.Globalization;
using static Godot.DisplayServer;
using static MainMenu;
using static Player;
using static SaveFile;
using GC = System.GC;




public partial class Main : Node
{
	public static readonly Color colorWhite = new(1, 1, 1, 1),
		colorClear = new(1, 1, 1, 0),
		colorClearB = new(0, 0, 0, 0),
		colorDark = new(0.3f, 0.3f, 0.3f, 1), colorTransparent = new(1, 1, 1, 0.4f),
		colorGray = new(0.5f, 0.5f, 0.5f, 1), colorYellow = new(1, 1, 0, 1), colorGreen = new(0, 1, 0, 1),
		colorBlack = new(0, 0, 0, 1), colorRed = new(1, 0, 0, 1), colorCyan = new(0, 1, 1, 1),
		colorBlue = new(0, 0, 1, 1), colorGlow = new(2, 2, 2, 1), colorOrange = new(1, 0.5f, 0, 1);

	[Export] public Color[] partyColors;


	/// <summary>
	/// Shows the hold-to-quit progress and hotkey feedback; GlobalInputs fades it out.
	/// </summary>
	[Export] public RichTextLabel exitMes;

	[Export] public RichTextLabel screenInfo;
	public static Main instance;
	public static World2D worldSpace;


	public static SceneTree tree;
	public static RandomNumberGenerator random;
	/// <summary>
	/// While set, _Process keeps the player waiting and isBusy stays true; once it reports done,
	/// _Process clears it and gives input back.
	/// </summary>
	public static Coroutine inEvent;

	/// <summary>
	/// True only when the latest input event was a joypad button; any other event, including joypad
	/// stick motion, sets it false.
	/// </summary>
	public static bool controller;
	public static bool isBusy;
	public static uint frameCount;

	/// <summary>
	/// Action names looked up by index: 0 to 3 are the directions, 8 is quit, 9 is fullscreen, 10
	/// resets bindings and 11 cycles FPS, so the order must stay fixed.
	/// </summary>
	public static StringName[] keys =
	{
		"Up", "Down", "Left", "Right", "Confirm", "Cancel", "Menu", "FastForward", "Escape", "Fullscreen",
		"ResetBindings", "FPS"
	};
	/// <summary>
	/// Indexes into keys.
	/// </summary>
	public static class Keybinds
	{
		public const int Confirm = 4;
	}
	/// <summary>
	/// Seconds since the engine started.
	/// </summary>
	public static double timeInSecs => Time.GetTicksMsec() / 1000d;
	static Timer clock;
	/// <summary>
	/// Counts up in deltaTime units, so exitWait of 180 is about three seconds of holding at 60
	/// fps.
	/// </summary>
	float exitTime;
	const float exitWait = 180;
	/// <summary>
	/// Static, so it survives later _EnterTree calls; the floating "999" text is shown only on the
	/// first one.
	/// </summary>
	static bool firstLoad;
	public static float deltaTime;
	/// <summary>
	/// Physics delta in 60 fps frames, so one physics tick at 60 Hz gives 1.
	/// </summary>
	public static float physisDelta;
	public override void _Input(InputEvent @event)
	{
		if (@event is InputEventJoypadButton)
			controller = true;
		else
			controller = false;
	}

	public override void _EnterTree()
	{
		instance = this;
		// Number formatting and parsing then behave the same whatever the system locale is.
		CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		WindowSetVsyncMode(VSyncMode.Disabled);
		worldSpace = GetViewport().World2D;
		tree = GetTree();
		random = new RandomNumberGenerator();
		// Repeating one-second timer that feeds Clock and so the save file's play time.
		clock = new Timer {Name = "Clock", WaitTime = 1, Autostart = true, OneShot = false};
		AddChild(clock);
		clock.Timeout += Clock;
		var player = new Player {Name = "Player Controller"};
		Player.instance = player;
		AddChild(player);
		// A new save is made each time Main enters the tree, with one item and party member 0,
		// before Party.SetUp runs on it.
		SaveFile.current = new SaveFile();
		SaveFile.current.lwItems.Add(Items.IDs.Hat);
		SaveFile.current.activeParty.Add(0);
		Party.SetUp();
		Settings.LoadSettings();
		// The language is set before Texts.LoadText runs; MainMenu.lastLang wins if set, else
		// "EnUS".
		Settings.file.lang = lastLang ?? "EnUS";
		Texts.LoadText();
		Coroutine.Clear();
		if (!firstLoad)
			BattleDR.ShowFloatingText("999", Vector2.One * 999);
		CommonEvents.instance ??= new CommonEvents(); //done here bc used as default event
		var music = new AudioStreamPlayer {Name = "Music", Bus = "Music"};
		Audio.music = music;
		AddChild(music);
		firstLoad = true;
		UpdateFPS();
		// Clears static links to nodes and state from the previous scene so nothing stale is
		// reused.
		ResetVars();
	}

	private static void ResetVars()
	{
		FakeLoadzone.ogLimit = null;
		FakeLoadzone.party = null;
		Check.last = null;
		// The old leader was freed with the scene it stood in.
		Player.entity = null;
		TextSystem.lastPrompt = -1;
		Room.current = null;
		BattleDR.current = null;
		BattleDR.reloadStats = null;
	}

	/// <summary>
	/// Mode 0 caps at 60 fps and mode 1 at 30; mode 2 turns vsync on and leaves Engine.MaxFps as it
	/// was.
	/// </summary>
	public static void UpdateFPS()
	{
		if (Settings.file.fpsMode == 2)
			WindowSetVsyncMode(VSyncMode.Enabled);
		else
			WindowSetVsyncMode(VSyncMode.Disabled);
		switch (Settings.file.fpsMode)
		{
			case 0: Engine.MaxFps = 60; return;
			case 1: Engine.MaxFps = 30; return;
		}
	}

	/// <summary>
	/// time holds seconds, minutes and hours. At 59:59 one more tick rolls seconds and minutes to 0
	/// and adds an hour; once hours reach 999, minutes keep counting past 60.
	/// </summary>
	void Clock()
	{
		SaveFile.current.time[0]++;
		if (SaveFile.current.time[0] >= 60)
		{
			SaveFile.current.time[1]++;
			SaveFile.current.time[0] = 0;
			if (SaveFile.current.time[1] >= 60 && SaveFile.current.time[2] < 999)
			{
				SaveFile.current.time[2]++;
				SaveFile.current.time[1] = 0;
			}
		}
		// Seconds 0, 3, 6 and so on force a collection, so it runs every third second.
		if (SaveFile.current.time[0] % 3 == 0)
			GC.Collect();
	}
	public override void _PhysicsProcess(double delta)
	{
		physisDelta = (float)delta * 60;
		Coroutine.DoLoop(true);
	}

	public void GCCollect() => GC.Collect();
	public override void _Process(double delta)
	{
		// The input cooldown of 10 keeps the button that ended the event from also acting in the
		// overworld.
		if (inEvent is {done: true})
		{
			inEvent = null;
			if (Player.instance != null)
			{
				Player.instance.inputCD = 10;
				Player.instance.canInput = true;
				Player.UpdateLastDir();
			}
		}
		else if (inEvent != null && Player.instance != null)
			Player.instance.waitForMove = true;
		if (FightingGame.instance != null && !IsInstanceValid(FightingGame.instance))
			FightingGame.instance = null;
		// Frame time in 60 fps frames, floored at 0.15: 60 fps gives 1, 30 fps gives 2, and 1000
		// fps gives 0.06, raised to 0.15.
		deltaTime = Mathf.Max(0.15f, (float)delta * 60);
		
		frameCount = (uint)Engine.GetProcessFrames();
		Coroutine.DoLoop(false);
		if (Player.instance != null && Room.current != null)
			Player.instance.ProcessMode = Room.current.ProcessMode;
		GlobalInputs();
		// Busy when there is no player, a textbox is visible or an event is running.
		isBusy = Player.instance == null || TextSystem.instance.Visible || inEvent != null;
	}



	/// <summary>
	/// Hotkeys that work everywhere: hold Escape to quit, toggle fullscreen, cycle the FPS mode and
	/// put the key bindings back to their defaults. Each change is saved at once.
	/// </summary>
	void GlobalInputs()
	{
		// Holding quit returns early, so the other hotkeys and the message fade are skipped until
		// it is released. Example: exitTime 90 gives 90 / 180 * 4 = 2 dots.
		if (Input.IsActionPressed(keys[8]))
		{
			exitTime += deltaTime;
			// A dot is added per quarter of exitWait, so the player sees the quit coming.
			ShowHUDMes(Texts.common[67] + new string('.', (int)(exitTime / exitWait * 4)));
			if (exitTime >= exitWait)
				tree.Quit();
			return;
		}
		exitTime = 0;
		if (Input.IsActionJustPressed(keys[9]))
		{
			Settings.file.fullscreen = Settings.file.fullscreen == 0 ? 1 : 0;
			Settings.UpdateWindow();
			Settings.SaveSettings(false);
			ShowHUDMes(Texts.common[63] + " " + (Settings.file.fullscreen == 0 ? Texts.common[58] : Texts.common[160]));
		}
		else if (Input.IsActionJustPressed(keys[11]))
		{
			// Cycles through 0, 1 and 2, then back to 0. The label uses texts 153 and 154 for
			// modes 0 and 1, and text 184 for vsync.
			Settings.file.fpsMode = (int)Repeat(Settings.file.fpsMode + 1, 3);
			UpdateFPS();
			Settings.SaveSettings(false);
			ShowHUDMes(Texts.common[158] + " " + (Settings.file.fpsMode == 2 ? Texts.common[184] : Texts.common[153 + Settings.file.fpsMode]));
		}
		else if (Input.IsActionJustPressed(keys[10]))
		{
			// A fresh SettingsFile supplies the default bindings.
			Settings.file.keys = new SettingsFile().keys;
			Settings.UpdateKeys();
			Settings.SaveSettings(false);
			ShowHUDMes(Texts.common[64] + ": " + string.Join(" ", Settings.file.keys));
		}
		else if (exitMes.Visible)
		{
			// Messages fade out once no hotkey is held.
			exitMes.Modulate = exitMes.Modulate.Lerp(colorClear, 0.05f * deltaTime);
			if (exitMes.Modulate.A < 0.01f)
				exitMes.Visible = false;
		}
	}

	private void ShowHUDMes(in string mes)
	{
		exitMes.Text = mes;
		exitMes.Modulate = colorWhite;
		exitMes.Visible = true;
	}

	/// <summary>
	/// Loads Objects/Particles/&lt;name&gt;.tscn and parents it to Main unless a parent is given.
	/// sort sets ZIndex on 2D particles, a CpuParticles2D is started, and Always mode keeps it
	/// running while the tree is paused.
	/// </summary>
	public static Node Particle(StringName name, Vector2 pos, int? sort = null, Node parent = null,
		bool localSpace = true)
	{
		var particle = GD.Load<PackedScene>("res://Objects/Particles/" + name + ".tscn").Instantiate();
		// The node is added before it is positioned, since GlobalPosition depends on the parent's
		// transform.
		if (parent == null)
			instance.AddChild(particle);
		else
			parent.AddChild(particle);
		if (sort != null && particle is Node2D sortable)
			sortable.ZIndex = sort.Value;
		if (particle is CpuParticles2D emitter)
		{
			emitter.Emitting = true;
			if (localSpace)
				emitter.Position = pos;
			else
				emitter.GlobalPosition = pos;
		}
		else if (particle is Node2D node2D)
		{
			if (localSpace)
				node2D.Position = pos;
			else
				node2D.GlobalPosition = pos;
		}
		particle.ProcessMode = ProcessModeEnum.Always;
		return particle;
	}


	/// <summary>
	/// Instantiates res://Objects/&lt;path&gt;.tscn under Main at pos.
	/// </summary>
	public static T SpawnPrefab<T>(Vector2 pos, string path) where T : Node2D
	{
		var spawned = GD.Load<PackedScene>("res://Objects/" + path + ".tscn").Instantiate<T>();
		instance.AddChild(spawned);
		spawned.GlobalPosition = pos;
		return spawned;
	}

	public static void SetChildIndex(Node node, int index) => node.GetParent().MoveChild(node, index);

	/// <summary>
	/// False once obj is freed or queued to be.
	/// </summary>
	public static bool Exists(GodotObject obj) => IsInstanceValid(obj) && !(obj is Node node && node.IsQueuedForDeletion());

	/// <summary>
	/// Up beats Down and Left beats Right. A diagonal mode adds a vertical step only when no
	/// vertical key is held: Left with DownDir.Left gives (-1, 1), and Left with another mode gives
	/// (-1, -1). The result is not normalized.
	/// </summary>
	public static Vector2 GetDirection(DiagonalMove.DownDir diagonalMode = DiagonalMove.DownDir.None)
	{
		var dir = Vector2.Zero;
		if (Input.IsActionPressed(keys[0]))
			dir += Vector2.Up;
		else if (Input.IsActionPressed(keys[1]))
			dir += Vector2.Down;
		if (Input.IsActionPressed(keys[2]))
		{
			dir += Vector2.Left;
			if (diagonalMode != DiagonalMove.DownDir.None && dir.Y is 0)
			{
				if (diagonalMode is DiagonalMove.DownDir.Left)
					dir += Vector2.Down;
				else
					dir += Vector2.Up;
			}
		}
		else if (Input.IsActionPressed(keys[3]))
		{
			dir += Vector2.Right;
			if (diagonalMode != DiagonalMove.DownDir.None && dir.Y is 0)
			{
				if (diagonalMode is DiagonalMove.DownDir.Right)
					dir += Vector2.Down;
				else
					dir += Vector2.Up;
			}
		}
		return dir;
	} //1,0,0,0 Up,Down,Left,Right

	/// <summary>
	/// Wraps value into 0..max: Repeat(3, 3) gives 0 and Repeat(-1, 3) gives 2.
	/// </summary>
	public static float Repeat(float value, float max) =>
		Mathf.Clamp(value - Mathf.Floor(value / max) * max, 0, max);
	/// <summary>
	/// Reseeds on every call; both bounds can be returned.
	/// </summary>
	public static int RandomRange(int min, int max)
	{
		random.Randomize();
		return random.RandiRange(min, max);
	}
	public static float RandomRange(float min, float max)
	{
		random.Randomize();
		return random.RandfRange(min, max);
	}
	public const uint OWLayer = 8;

	/// <summary>
	/// Does nothing for freed nodes. Off hides the node and stops processing; on brings back the
	/// parent's process mode.
	/// </summary>
	public static void SetActive(Node2D node, bool state)
	{
		if (!IsInstanceValid(node)) return;
		node.ProcessMode = state ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
		node.Visible = state;
	}

	public static void SetActive(Control node, bool state)
	{
		if (!IsInstanceValid(node)) return;
		node.ProcessMode = state ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
		node.Visible = state;
	}

	#region Signals

	[Signal]
	public delegate void BattleConcludedEventHandler();
	[Signal]
	public delegate void BattleObjectSetEventHandler();
	#endregion
}
