/*
 * Acts as the scene root for one playable area, and the static current always points at the live
 * room. When the room enters the tree it sets up sorting, tinting, music, flag resets, party
 * entities and room dialogue, then defers applying flags and adding water reflections to
 * LateStart. SwitchRooms is a coroutine that fades out, parks the party under Main and calls
 * LoadRoom to free the old room and build the new scene from its enum name. It then moves the
 * party into the new room and fades back in. Static helpers find, spawn and prune entities in the
 * current room, and the water bullet count drives a row of icons on screen.
 */
using System.Collections;
using System.Collections.Generic;
using Godot;

public partial class Room : Node2D
{
	/// <summary>
	/// Member names build scene and text paths, so renaming one means renaming its files. Values
	/// count up from 0 after None, so inserting a member shifts every later number.
	/// </summary>
	public enum IDs 
	{
		None = -1,
		DebugRoom,
		WildEastMain,
		WildEastWest,
		MartletHouse,
		KetsukaneShop,
		SuperMarket,
		TownHall,
		SchoolMain,
		SchoolLibrary,
		MinesEntrance,
		MinesMiddle,
		MinesTop,
		DarkPrisonMain,
		SchoolDWEntrance,
		SchoolDWFirstCorridor,
		SchoolDWFirstPuzzle,
		SchoolDWKanako,
		SchoolDWAfterKanako,
		SchoolDWChase,
		SchoolDWCenter,
		SchoolDWBridge,
		SchoolDWFortMain,
		SchoolDWPenny,
		SchoolSupplyCave,
		DarkPrisonLeft,
		DarkPrisonNorth,
		DarkPrisonRight,
		DarkPrisonSouth,
		SchoolDWLake,
		SchoolDWFortressRightmost,
		SchoolDWFortFirstPuzzle,
		SchoolDWFortLeft,
		SchoolDWFortRest,
		SchoolDWFortBigCorridor,
		SchoolDWFortTreasure,
		SchoolDWFortPrison,
		SchoolDWFortBossRoom,
		FountainRoom,
		SchoolCloset,
		SchoolDWFoxRoom,
		Cafe,
		Church,
		Jail,
		Hospital,
		ChujinDWEntrance,
		ChujinDWFirstCorridor,
		ChujinDWLongSlide,
		ChujinDWAxisRoom,
		ChujinDWPostAxis,
		ChujinDWOverview,
		ChujinDWSouthPuzzle,
		ChujinDWBeforeTown,
		ChujinDWTown,
		ChujinDWFactoryPath,
		ChujinDWFactoryMain,
		ChujinDWFactoryStation,
		ChujinDWInsideTrain,
		ChujinDWTowerStation,
		ChujinDWTownAlley,
		ChujinDWFactoryLeft,
		ChujinDWFactoryRight,
		ChujinDWPostTram1,
		ChujinDWPostTram2,
		ChujinDWPostTram3,
		ChujinDWPostTram4,
		ChujinDWUpstairsPort,
		ChujinDWUpstairsView,
		ChujinDWUpstairsGreen,
		ChujinDWUpstairsBalloons,
		ChujinDWUpstairsSpireOutside,
		ChujinDWArchiveOutside,
		ChujinDWArchiveLobby,
		ChujinDWArchiveElevator,
		ChujinDWArchiveSecret,
		ChujinDWSpireEntrance,
		ChujinDWSpireCorridor1,
		ChujinDWSpireChujinRoom,
		ChujinDWSpireCafe,
		ChujinDWSpireBoss,
		SchoolDWAfterKanako2,
		WildEastSouth,
		SchoolDWForest1,
		SchoolDWForest2,
		SchoolDWDarkZone,
		SchoolDWBeforeKanako1,
		SchoolDWBeforeKanako2,
		SchoolDWThormasHouse,
		SchoolDWFortMiniboss,
		SchoolDWFort2F,
		SchoolDWFort2Left,
		SchoolDWFort2Right,
		ChujinDWTownInn,
		ChujinDWUpstairsSide,
		ChujinDWArchivePuzzle1,
		ChujinDWArchivePuzzle2,
		ChujinDWArchivePuzzle3,
		ChujinDWSpireTheater,
		SadiesHouse,
		ChujinDWSpireDrop,
		ChujinDWSpireCorridor2,
		ChujinDWSpireSecurity,
		ChujinDWSpireCenter,
		ChujinDWSpireElevator,
		ChujinDWCoffeeHideout,
		CafeBackrooms,
		CornTunnel,
		ChujinDWGardener,
		ChujinDWEntranceHall
	}
	
	public static readonly StringName puzzleBlockGroup = "PuzzleBlock";
	
	/// <summary>
	/// Set by SwitchRooms before the old room is freed and read by the new room's DoMusic. It is
	/// static so it outlives the room, and before any switch it holds the default value 0,
	/// DebugRoom.
	/// </summary>
	static IDs lastRoom;
	
	/// <summary>
	/// BBCode image tags for the screenInfo label; the trailing space separates each icon from the
	/// next.
	/// </summary>
	private const string gunIcon = "[img]res://Sprites/Menus/Menu Sprites/WeaponGun.tres[/img] ";
	private const string waterIcon = "[img]res://Sprites/Menus/Menu Sprites/WaterIcon.tres[/img] ";
	
	
	[Export]
	public IDs id;
	[Export]
	public Vector2[] cameraLimit = new Vector2[]{new(-9999, -9999), new(9999, 9999)}; // Left, Up, Right, Down
	[Export]
	public string overrideTextFile;
	[Export]
	public TileMap tileMap;
	/// <summary>
	/// Tile layer index hidden at night; -1 means none.
	/// </summary>
	[Export]
	public int shadowLayer = -1;
	/// <summary>
	/// Tile layer made fully transparent on entry; -1 means none.
	/// </summary>
	[Export]
	public int hideLayer = -1;
	[Export]
	public int waterBullets = 5;
	[Export]
	public Node2D[] modOverrideNodes;
	[Export]
	private Color modOverride = Main.colorWhite;
	[Export]
	private Color nightColor = Main.colorWhite;
	/// <summary>
	/// When this flag is set, the room takes nightColor and the shadow layer is switched off.
	/// </summary>
	[Export]
	private SaveFile.Flags nightFlag = SaveFile.Flags.None;
	[Export]
	public Node2D[] eventPointers; //Process events (to simplify .tscn)
	[Export]
	public Node[] stopOnDiag;
	[Export]
	public AudioStream stepSound;
	[Export]
	public AudioStream[] music = new AudioStream[1];
	[Export]
	private Godot.Collections.Array<IDs> seamlessMusic; //Load previous room's playback position
	/// <summary>
	/// Searched from the last index down, so the highest-indexed flag that is set picks its music
	/// entry.
	/// </summary>
	[Export]
	private Godot.Collections.Array<SaveFile.Flags> musicFlags; //Select music based on these flags, 0 is default
	[Export]
	private Godot.Collections.Array<SaveFile.Flags> resetOnLoad; //Remove these flags each time this room loads
	[Export]
	private Godot.Collections.Array<SaveFile.Flags> applyOnLoad; //Set these flags each time this room loads
	/// <summary>
	/// Parallel to music; a missing entry plays at pitch 1, and the seamless path ignores pitch.
	/// </summary>
	[Export]
	private float[] musicPitch;
	[Export]
	public Vector2 camOffset = CameraController.defaultOffset;
	[Export]
	private Node2D coleSpot;
	[Export]
	public Node2D[] shadowPoints;
	/// <summary>
	/// The node the room's entities stand in; the room itself unless the scene names one.
	/// </summary>
	[Export]
	public Node2D entityHolder;
	
	/// <summary>
	/// Per-instance state, so every newly loaded room starts with these collections empty.
	/// </summary>
	public HashSet<StringName> tempFlags = new HashSet<StringName>();
	public Dictionary<StringName, int> tempValue = new Dictionary<StringName, int>();
	/// <summary>
	/// Freed in _ExitTree, but only when the room itself is queued for deletion.
	/// </summary>
	public HashSet<Node2D> destroyOnChange = new HashSet<Node2D>();
	public Dictionary<string, Texts.TextBlock[]> dialogue = new Dictionary<string, Texts.TextBlock[]>();
	public HashSet<Entity> entities = new();
	public static Room current;
	
	public int waterBullet = 0;
	/// <summary>
	/// Grows by Main.deltaTime and stops once it passes 500.
	/// </summary>
	public float lifeTime = 0;
	
	
	/// <summary>
	/// Runs inside AddChild in LoadRoom, so everything set here is ready before LoadRoom returns.
	/// </summary>
	public override void _EnterTree()
	{
		current = this;
		YSortEnabled = true;
		entityHolder ??= this;
		
		if (tileMap != null)
		{
			tileMap.YSortEnabled = true;
		}
		
		if (modOverrideNodes != null)
		{
			for (int i = 0; i < modOverrideNodes.Length; i++)
			{
				modOverrideNodes[i].Modulate = modOverride;
			}
		}
		
		// While an unfinished event is running, music is left for a later DoMusic call, such as
		// the one at the end of SwitchRooms.
		if (Main.inEvent == null || Main.inEvent.done) DoMusic();
		if (Player.instance != null) Player.instance.stepCD = 0;
		
		// Runs before the night check, so a nightFlag listed in resetOnLoad reads as cleared.
		if (resetOnLoad?.Count > 0)
		{
			for (int i = 0; i < resetOnLoad.Count; i++)
			{
				SaveFile.current.flags.Remove(resetOnLoad[i]);
			}
		}
		
		if (nightFlag != SaveFile.Flags.None && SaveFile.HasFlag(nightFlag))
		{
			if (shadowLayer > -1 && tileMap != null) tileMap.SetLayerEnabled(shadowLayer, false);
			Modulate = nightColor;
		}
		
		if (hideLayer > -1) tileMap?.SetLayerModulate(hideLayer, Main.colorClear);
		
		Party.UpdateFollowerEntities();
		// Party entities are registered so GetEntity can find them by name, and they get internal
		// shadows only when the room has shadow points.
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			entities.Add(Party.party[SaveFile.current.activeParty[i]].oEntity);
			if (shadowPoints?.Length > 0)
			{
				Party.party[SaveFile.current.activeParty[i]].oEntity?.CreateInternalShadow();
			}
		}
		
		RenderingServer.SetDefaultClearColor(Main.colorBlack);
		CameraController.instance.manualOffset = camOffset;
		Player.instance.allowSwitchWithBullet = false;
		
		// overrideTextFile counts only if it is longer than one character. For example, TownHall
		// with no override loads "Rooms/TownHall.txt", and if the file is missing, dialogue stays
		// empty.
		string txtFile = "Rooms/" + (overrideTextFile?.Length > 1 ? overrideTextFile : id.ToString()) + ".txt";
		if (FileAccess.FileExists(Texts.textFolder + txtFile))
		{
			TextSystem.LoadText(txtFile, ref dialogue);
		}
		
		// Clears leftover text, such as water icons, from the previous room.
		Main.instance.screenInfo.Text = "";
		
		CallDeferred(MethodName.LateStart); //Let other stuff load in first
	}

	/// <summary>
	/// Reparenting also fires _ExitTree, so the check keeps destroyOnChange nodes alive unless the
	/// room is really being deleted.
	/// </summary>
	public override void _ExitTree()
	{
		if (IsQueuedForDeletion())
		{
			foreach (var item in destroyOnChange)
			{
				if (GodotObject.IsInstanceValid(item))
				{
					item.QueueFree();
				}
			}
		}
	}
	
	/// <summary>
	/// Runs after resetOnLoad, so a flag listed in both resetOnLoad and applyOnLoad ends up set.
	/// </summary>
	void LateStart()
	{
		if (applyOnLoad?.Count > 0)
		{
			for (int i = 0; i < applyOnLoad.Count; i++)
			{
				SaveFile.AddFlag(applyOnLoad[i]);
			}
		}
		
		if (WaterReflection.instance != null)
		{
			for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
			{
				WaterReflection.instance.AddNew(Party.party[SaveFile.current.activeParty[i]].oEntity);
			}
		}
	}
	
	/// <summary>
	/// Fades a tile layer out and switches it off, so a barrier drawn in tiles stops colliding.
	/// </summary>
	public IEnumerator DoTileCollider(int layer)
	{
		Color start = tileMap.GetLayerModulate(layer);
		// The fade fraction is i/30, so at i = 15 the layer is halfway to clear. tileMap must not
		// be null.
		for (float i = 0; i < 30; i += Main.deltaTime)
		{
			tileMap.SetLayerModulate(layer, start.Lerp(Main.colorClear, i / 30));
			yield return null;
		}
		tileMap.SetLayerEnabled(layer, false);
	}
	
	/// <summary>
	/// Follower scenes are added to the room but not to entities, so GetEntity by name does not
	/// find them.
	/// </summary>
	public static void SpawnFollowers()
	{
		if (SaveFile.current.followers.Count > 0)
		{
			for (int i = 0; i < SaveFile.current.followers.Count; i++)
			{
				Entity follower = GD.Load<PackedScene>("res://Objects/Characters/" + SaveFile.current.followers[i] + ".tscn").Instantiate<Entity>();
				current.AddChild(follower);
				// Vector2.Up is (0, -1), so each follower starts one pixel above the player.
				follower.GlobalPosition = Player.entity.GlobalPosition + Vector2.Up;
				// Switches to the DW animation set only when the scene has a DW test animation and
				// the IsInDW flag is set.
				if (follower.anim.HasAnimation(Player.dwAnimTest) || follower.anim.HasAnimation(Player.dwAnimTest2))
				{
					if (SaveFile.current.flags.Contains(SaveFile.Flags.IsInDW))
					{
						follower.animMod = Entity.AnimMods.DW;
						follower.UpdateAnim(true);
					}
				}
				
				Party.AddNPCFollower(follower);
			}
		}
	}
	
	/// <summary>
	/// With id -1 the flags choose the track. For example, with musicFlags [None, A, B] and only A
	/// set, the loop checks B and then A and picks 1. Index 0 is the fallback.
	/// </summary>
	public void DoMusic(int id = -1)
	{
		if (music?.Length > 0)
		{
			if (id == -1)
			{
				id = 0;
				if (musicFlags?.Count > 0)
				{
					for (int i = musicFlags.Count - 1; i >= 0; i--)
					{
						if (SaveFile.HasFlag(musicFlags[i]))
						{
							id = i;
							break;
						}
					}
				}
			}
			// Coming from a listed room, the new stream resumes at the old playback position
			// without a fade.
			if (seamlessMusic?.Count > 0 && seamlessMusic.Contains(lastRoom))
			{
				float position = Audio.music.GetPlaybackPosition();
				Audio.music.Stream = music[id];
				Audio.music.Play(position);
			}
			else
			{
				float pitch = 1;
				if (musicPitch?.Length > 0 && id < musicPitch.Length)
				{
					pitch = musicPitch[id];
				}
				Audio.ChangeMusic(music[id], 0.5f, 1, pitch);
			}
		}
	}
	
	/// <summary>
	/// "player" and "caller" match in any case, while other names must match an entity's Name
	/// exactly. removeNull prunes freed entities before searching.
	/// </summary>
	public static Entity GetEntity(string name, bool removeNull = false)
	{
		if (removeNull)
		{
			UpdateEntityList();
		}
		string lower = name.ToLower();
		switch(lower)
		{
			case "player":
				return Player.instance.controlling; //Can't return "player", doing it like this so I can set it to control whatever the player is
			case "caller":
				return TextSystem.caller;
			default:
				foreach (Entity e in current.entities)
				{
					if (e.Name == (StringName)name)
					{
						return e;
					}
				}
				break;
		}
		return null;
	}
	
	/// <summary>
	/// Calls a public parameterless method by name on the given event node, using reflection. An
	/// unknown name returns null from GetMethod and throws. A method that returns a routine is run
	/// as the current event.
	/// </summary>
	public void DoEvent(int objID, string name)
	{
		// objID indexes eventPointers. Non-routine return values are dropped, and a routine
		// replaces Main.inEvent.
		if (eventPointers[objID].GetType().GetMethod(name).Invoke(eventPointers[objID], null) is IEnumerator e)
			Main.inEvent = Coroutine.Start(e);
	}
	
	public override void _Process(double delta)
	{
		if (lifeTime < 500)
		{
			lifeTime += Main.deltaTime;
		}
		
		if (modOverrideNodes != null)
		{
			for (int i = 0; i < modOverrideNodes.Length; i++)
			{
				if (GodotObject.IsInstanceValid(modOverrideNodes[i]))
				{
					// Each frame closes 10% of the gap to the target color, so after 10 frames
					// about 65% of the change is done.
					if (Player.instance.dangerZoneCD > 0)
					{
						modOverrideNodes[i].Modulate = modOverrideNodes[i].Modulate.Lerp(Main.colorDark, 0.1f);
					}
					else
					{
						modOverrideNodes[i].Modulate = modOverrideNodes[i].Modulate.Lerp(modOverride, 0.1f);
					}
				}
			}
		}
	}
	
	public static void UpdateEntityList()
	{
		current.entities.RemoveWhere(x => !GodotObject.IsInstanceValid(x));
	}
	
	public void DisableProcess()
	{
		ProcessMode = ProcessModeEnum.Disabled;
	}
	
	public void EnableProcess()
	{
		// Inherit takes the process mode from the parent again.
		ProcessMode = ProcessModeEnum.Inherit;
	}
	
	/// <summary>
	/// Order matters here: fade out, move the party out, load the room, move the party in, wait,
	/// then fade in.
	/// </summary>
	public static IEnumerator SwitchRooms(IDs id, Vector2? pos = null, Entity.Direction direction = Entity.Direction.None, bool lockMovement = false, AudioStream[] clips = null, Color? fadeColor = null, float transitionTime = 20, float midDelay = 1)
	{
		// LoadRoom resets runTime to 0, so a run of 80 or more is remembered here and restored as
		// 100 at the end.
		bool running = Player.instance.runTime >= 80;
		fadeColor ??= Main.colorBlack; //Using this instead of fadeColor = fadeColor ?? Main.colorBlack, since optional params don't allow non-constant values
		
		lastRoom = current.id;
		
		// clips[0] plays as the fade out starts, and clips[1], if given, plays before the fade in.
		if (clips != null) Audio.PlaySound(clips[0]);
		
		Party.StopMoving();
		
		Player.instance.canInput = false;
		
		CameraController.Transition((Color)fadeColor, transitionTime, null, Main.colorClearB);
		while (CameraController.transitionRoutine?.done == false)
		{
			yield return null;
		}
		
		yield return null; //Show black screen for 1 frame
		
		// The party is moved under Main first, because freeing the old room would otherwise free
		// them along with it.
		Party.Reparent(Main.instance);
		if (pos.HasValue)
		{
			Party.SetPosition((Vector2)pos);
		}
		
		LoadRoom(id);
		
		// Waits one frame so the queued deletion and the new room's deferred LateStart can run
		// before the party joins it.
		yield return null;
		
		Player.instance.ResetFollowStep();
		Party.Reparent(current);
		// Snaps the camera to the player so it does not pan across the new room while the screen
		// fades in.
		if (CameraController.instance.follow == Player.entity)
		{
			CameraController.instance.GlobalPosition = Player.entity.GlobalPosition + CameraController.instance.manualOffset;
		}
		
		if (direction != Entity.Direction.None)
		{
			Party.LookAtFollowers(direction);
		}
		else
		{
			Party.LookAtFollowers(Player.entity.direction);
		}
		
		for (float i = 0; i < midDelay; i+= Main.deltaTime)
		{
			yield return null;
		}
		
		if (clips?.Length > 1)
		{
			Audio.PlaySound(clips[1]);
		}
		
		// With lockMovement the music is left to whatever event takes over.
		if (!lockMovement)
		{
			current.DoMusic();
		}
		CameraController.Transition(Main.colorClearB, transitionTime, null, (Color)fadeColor);
		
		while (CameraController.transitionRoutine?.done == false)
		{
			yield return null;
		}
		
		Player.instance.canInput = !lockMovement;
		
		if (running) Player.instance.runTime = 100;
	}
	
	/// <summary>
	/// reparent is for callers outside SwitchRooms, which handle moving the party themselves.
	/// </summary>
	public static void LoadRoom(IDs id, bool reparent = false)
	{
		if (reparent) Party.Reparent(Main.instance);
		if (GodotObject.IsInstanceValid(current)) current.QueueFree();
		
		current = GD.Load<PackedScene>("res://Objects/Rooms/" + id + ".tscn").Instantiate<Room>();
		Main.instance.AddChild(current);
		
		if (reparent) Party.Reparent(current);
		
		Main.instance.CallDeferred(Main.MethodName.GCCollect);
		
		if (Player.instance != null)
		{
			Player.instance.runTime = 0; //Also in door, but this only comes up on the debug room
		}
	}
	
	/// <summary>
	/// Added under the room rather than entityHolder. Without addToArray the entity is missing from
	/// entities, so GetEntity cannot find it.
	/// </summary>
	public static Entity NewEntity(Entity.IDs id, Vector2 pos, bool addToArray = false)
	{
		string path = "res://Objects/Characters/" + id + ".tscn";
		
		Entity newGuy = GD.Load<PackedScene>(path).Instantiate<Entity>();
		current.AddChild(newGuy);
		newGuy.GlobalPosition = pos;
		
		if (addToArray)
		{
			current.entities.Add(newGuy);
		}
		
		return newGuy;
	}
	
	public static void UpdateWaterBulletUI()
	{
		// For example, 3 bullets shows the gun icon followed by three water icons, while 0 or less
		// clears the label.
		if (current.waterBullet > 0)
		{
			Main.instance.screenInfo.Text = (gunIcon);
			for (int i = 0; i < current.waterBullet; i++)
			{
				Main.instance.screenInfo.Text += (waterIcon);
			}
		}
		else
		{
			Main.instance.screenInfo.Text = "";
		}
	}
}
