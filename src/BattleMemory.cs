/*
 * Shows a menu panel that lists refightable bosses, apprehended characters or dark enemies, chosen
 * by `type`, and acts on the highlighted entry. _Ready hooks the list's signals and defers SetUp,
 * which fills `unlocked` and the list names. ListScrolled rebuilds the portrait and stats for
 * `unlocked[list.current]`. ListSelected either opens a description, which _Process waits on, or
 * starts a replay coroutine. BattleProcess snapshots the save, swaps the party and runs the fight,
 * then restores the snapshot, and EndMemory records wins and fewest turns into `battleMem`.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

public partial class BattleMemory : NinePatchRect
{
	/// <summary>
	/// Holds Bosses values cast to int in boss mode and Entity.IDs values in prison or dark mode;
	/// it is indexed by list.current, so its order must match the names handed to list.options.
	/// </summary>
	private int[] unlocked = Array.Empty<int>();
	[Export] private RichTextLabel info;
	[Export] private RichTextLabel tooltip;
	[Export] private GenericList list;
	[Export] private Control holder;
	public static BattleMemory instance;
	public bool won;
	/// <summary>
	/// Prison and Dark share entity-ID handling, the redirect table and the hidden info panel.
	/// </summary>
	private bool prisonList => type == Type.Prison || type == Type.Dark;
	/// <summary>
	/// A key here borrows the mapped entity's name, idle animation and prison description, but the
	/// portrait scene is still loaded from the original ID.
	/// </summary>
	private readonly Dictionary<Entity.IDs, Entity.IDs> prisonRedirect = new()
	{
		{ Entity.IDs.BearingGeneral, Entity.IDs.Honvich1 },
		{ Entity.IDs.Honvich2, Entity.IDs.Honvich1 },
	};
	/// <summary>
	/// Each flag that is set adds its whole enemy array to the dark list, in dictionary enumeration
	/// order.
	/// </summary>
	private readonly Dictionary<SaveFile.Flags, Entity.IDs[]> darkEnemies = new()
	{
		{ SaveFile.Flags.SchoolFountainSealed, [Entity.IDs.DarkBlob, Entity.IDs.DarkRoot, Entity.IDs.DarkSlug] },
		{ SaveFile.Flags.ChujinFountainSealed, [Entity.IDs.DarkWorm, Entity.IDs.DarkSentinel] },
	};
	/// <summary>
	/// Replay settings for each boss; every value UnlockedBosses can return has an entry, since
	/// SetUp and ListScrolled index this without a fallback.
	/// </summary>
	private readonly Dictionary<Bosses, BossInfo> bossData = new()
	{
		{
			Bosses.Pennilton,
			new()
			{
				enemies = [Entity.IDs.Pennilton], message = -1,
				party = [Party.IDs.Clover, Party.IDs.Kanako],
				music = "Criminal"
			}
		},
		{
			Bosses.Ringo,
			new()
			{
				enemies = [Entity.IDs.BellBoss], message = -1,
				party = [Party.IDs.Clover, Party.IDs.Kanako],
				music = "Criminal"
			}
		},
		{
			Bosses.Honvich,
			new()
			{
				icon = Entity.IDs.BearingGeneral,
				enemies = [Entity.IDs.Honvich2], message = 150,
				battleOffset = new(-20, 20),
				party = [Party.IDs.Clover, Party.IDs.Kanako],
				music = "res://Audio/Music/honvich.ogg"
			}
		},
		{
			Bosses.CoffeeMan,
			new()
			{
				icon = Entity.IDs.CoffeeGuy,
				enemies = [Entity.IDs.CoffeeMinion, Entity.IDs.CoffeeGuy, Entity.IDs.CoffeeMinion],
				battleOffset = new(0, -20),
				party = [Party.IDs.Clover, Party.IDs.Kanako, Party.IDs.Axis],
				music = "Criminal",
				anim = Entity.Animations.BattleIdle, mainID = 1, message = -1
			}
		},
		{
			Bosses.Bearing,
			new()
			{
				enemies = [Entity.IDs.Bearing], message = -1,
				anim = Entity.Animations.BattleIdle,
				BG = GD.Load<PackedScene>("res://Objects/BattleBG/BearingBG.tscn"),
				party = [Party.IDs.Clover, Party.IDs.Kanako],
				music = "res://Audio/Music/bearing boss (3).ogg"
			}
		},
		{
			Bosses.Axis,
			new()
			{
				enemies = [Entity.IDs.Axis], message = -1,
				party = [Party.IDs.Clover, Party.IDs.Kanako],
				music = "res://Audio/Music/guns_blazing_geno.ogg"
			}
		},
		{
			Bosses.Foxlace,
			new()
			{
				enemies = [Entity.IDs.FoxBoss], message = -1,
				party = [Party.IDs.Clover, Party.IDs.Kanako],
				music = "res://Audio/Music/foxlace final.ogg",
				portraitOffset = new(59.0f, 67.0f),
				BG = GD.Load<PackedScene>("res://Objects/BattleBG/FoxlaceBG.tscn")
			}
		},
		{
			Bosses.TosterAxis,
			new()
			{
				party = [Party.IDs.Axis, Party.IDs.Clover, Party.IDs.Kanako],
				icon = Entity.IDs.BigAxis,
				name = Texts.common[143]
			}
		},
		{
			Bosses.MsSyrup,
			new()
			{
				icon = Entity.IDs.MsSyrup, 
				party = [Party.IDs.Clover, Party.IDs.Kanako, Party.IDs.Axis],
				message = -1,
				enemies = [Entity.IDs.MsSyrup],
				music = "res://Audio/Music/checkers.ogg"
			}
		},
		{
			Bosses.Toster,
			new()
			{
				party = [Party.IDs.Clover, Party.IDs.Kanako, Party.IDs.Axis],
				enemies = [Entity.IDs.Toaster],
				message = -1,
				music = "res://Audio/Music/guns_blazing.ogg",
				eventBattle = BattleDR.EventBattle.Toster,
				BG = GD.Load<PackedScene>("res://Objects/BattleBG/TosterBG.tscn")
			}
		},
		{
			Bosses.BunBun,
			new()
			{
				party = [Party.IDs.Clover, Party.IDs.Kanako, Party.IDs.Axis],
				enemies = [Entity.IDs.BunBun],
				message = -1,
				eventBattle = BattleDR.EventBattle.BunBun,
				music = "res://Audio/Music/genobattle_yellow.ogg",
				musicPitch = .9f
			}
		},
		{
			Bosses.Pinstripe,
			new()
			{
				party =[Party.IDs.Clover, Party.IDs.Axis],
				enemies = [Entity.IDs.Pinstripe],
				message = -1,
				music = "res://Audio/Music/decibat_yellow.ogg",
				BG = GD.Load<PackedScene>("res://Objects/BattleBG/GanchoBG.tscn")
			}
		},
	};
	/// <summary>
	/// IDs in the save's apprehended list that GetApprehended skips; Honvich still appears through
	/// the HonvichCaptured flag as Entity.IDs.Honvich.
	/// </summary>
	private static readonly List<Entity.IDs> exclude = [Entity.IDs.Warden, Entity.IDs.Honvich2,Entity.IDs.Honvich1];
	public Type type;
	private Entity icon;
	public enum Bosses { Pennilton, Ringo, Honvich, Bearing, Foxlace, Axis, RedLetter,BunBun, TosterAxis, Toster, MsSyrup, Pinstripe, CoffeeMan }

	public enum Type { Bosses, Prison, Dark }
	/// <summary>
	/// Unset fields fall back: a null icon uses enemies[0], a name of one character or fewer uses
	/// enemies[mainID], a musicPitch of 0 plays at 1, and mainID 0 picks the first enemy.
	/// </summary>
	public struct BossInfo
	{
		public Entity.IDs[] enemies;
		public Entity.IDs? icon;
		public PackedScene BG;
		public string name;
		public int message, mainID;
		public Party.IDs[] party;
		public string music;
		public float musicPitch;
		public Vector2? portraitOffset, battleOffset;
		public Entity.Animations anim;
		public SaveFile.Flags reqFlag;
		public BattleDR.EventBattle eventBattle;
	}
	/// <summary>
	/// When a boss's music equals this key, BattleProcess uses the shared Audio.criminalTheme
	/// instead of loading it as a resource path.
	/// </summary>
	const string criminalTheme = "Criminal";
	/// <summary>
	/// SetUp is deferred to idle time, so a `type` assigned right after this node enters the tree
	/// is still seen when the list is built.
	/// </summary>
	public override void _Ready()
	{
		instance = this;
		list.Scrolled += ListScrolled;
		list.Selected += ListSelected;
		CallDeferred(MethodName.SetUp);
	}
	/// <summary>
	/// Add order sets the list order, and several bosses also unlock through a fountain-sealed
	/// flag. With only ChujinFountainSealed set this yields Axis, TosterAxis, MsSyrup and Toster,
	/// and TosterAxis drops out whenever TramAltD2 is set.
	/// </summary>
	public static int[] UnlockedBosses()
	{
		List<int> bosses = new();
		if (SaveFile.HasFlag(SaveFile.Flags.PenniltonFought)) bosses.Add((int)Bosses.Pennilton);
		if (SaveFile.HasFlag(SaveFile.Flags.LuncherFought)) bosses.Add((int)Bosses.Ringo);
		if (SaveFile.HasFlag(SaveFile.Flags.BearFortMiniboss) || SaveFile.HasFlag(SaveFile.Flags.SchoolFountainSealed)) bosses.Add((int)Bosses.Honvich);
		if (SaveFile.HasFlag(SaveFile.Flags.BearingDefeated) || SaveFile.HasFlag(SaveFile.Flags.SchoolFountainSealed)) bosses.Add((int)Bosses.Bearing);
		if (SaveFile.HasFlag(SaveFile.Flags.FoxDefeated)) bosses.Add((int)Bosses.Foxlace);
		if (SaveFile.HasFlag(SaveFile.Flags.AxisEvent) || SaveFile.HasFlag(SaveFile.Flags.ChujinFountainSealed)) bosses.Add((int)Bosses.Axis);
		if (SaveFile.HasFlag(SaveFile.Flags.TramEvent) || SaveFile.HasFlag(SaveFile.Flags.ChujinFountainSealed)) if (!SaveFile.HasFlag(SaveFile.Flags.TramAltD2)) bosses.Add((int)Bosses.TosterAxis);
		if (SaveFile.HasFlag(SaveFile.Flags.SyrupFought) || SaveFile.HasFlag(SaveFile.Flags.ChujinFountainSealed)) bosses.Add((int)Bosses.MsSyrup);
		if (SaveFile.HasFlag(SaveFile.Flags.CoffeeFought)) bosses.Add((int)Bosses.CoffeeMan);
		if (SaveFile.HasFlag(SaveFile.Flags.ToasterFought) || SaveFile.HasFlag(SaveFile.Flags.ChujinFountainSealed)) bosses.Add((int)Bosses.Toster);
		if (SaveFile.HasFlag(SaveFile.Flags.BunBunFought)) bosses.Add((int)Bosses.BunBun);
		if (SaveFile.HasFlag(SaveFile.Flags.GanchoEncounter)) bosses.Add((int)Bosses.Pinstripe);
		return bosses.ToArray();
	}
	/// <summary>
	/// Copies the save's apprehended IDs minus `exclude`, then appends flag-based captures only if
	/// absent, so a flag never duplicates an ID already in the save list.
	/// </summary>
	public static int[] GetApprehended()
	{
		List<int> apprehended = new();
		for (int i = 0; i < SaveFile.current.apprehended.Count; i++) if (!exclude.Contains(SaveFile.current.apprehended[i])) apprehended.Add((int)SaveFile.current.apprehended[i]);
		if (SaveFile.HasFlag(SaveFile.Flags.PenniltonCaught) && !apprehended.Contains((int)Entity.IDs.Pennilton)) apprehended.Add((int)Entity.IDs.Pennilton);
		if (SaveFile.HasFlag(SaveFile.Flags.LuncherCaught) && !apprehended.Contains((int)Entity.IDs.Luncher)) apprehended.Add((int)Entity.IDs.Luncher);
		if (SaveFile.HasFlag(SaveFile.Flags.HonvichCaptured) && !apprehended.Contains((int)Entity.IDs.Honvich)) apprehended.Add((int)Entity.IDs.Honvich);
		if (SaveFile.HasFlag(SaveFile.Flags.BearingCaught) && !apprehended.Contains((int)Entity.IDs.Bearing)) apprehended.Add((int)Entity.IDs.Bearing);
		if (SaveFile.HasFlag(SaveFile.Flags.SyrupCapture) && !apprehended.Contains((int)Entity.IDs.MsSyrup)) apprehended.Add((int)Entity.IDs.MsSyrup);
		if (SaveFile.HasFlag(SaveFile.Flags.CoffeeCaptured) && !apprehended.Contains((int)Entity.IDs.CoffeeGuy)) apprehended.Add((int)Entity.IDs.CoffeeGuy);
		if (SaveFile.HasFlag(SaveFile.Flags.BunBunCapture) && !apprehended.Contains((int)Entity.IDs.BunBun)) apprehended.Add((int)Entity.IDs.BunBun);
		if (SaveFile.HasFlag(SaveFile.Flags.ToasterCaptured) && !apprehended.Contains((int)Entity.IDs.Toaster)) apprehended.Add((int)Entity.IDs.Toaster);
		return apprehended.ToArray();
	}
	/// <summary>
	/// Static yet reads instance.darkEnemies, so `instance` must be assigned first, which SetUp
	/// does before calling this.
	/// </summary>
	private static int[] GetDark()
	{
		List<int> enemies = new();
		foreach (SaveFile.Flags flag in instance.darkEnemies.Keys) if (SaveFile.HasFlag(flag)) foreach (Entity.IDs enemy in instance.darkEnemies[flag]) enemies.Add((int)enemy);
		return enemies.ToArray();
	}
	private void SetUp()
	{
		// Reassigned here as well as in _Ready because GetDark reaches the table through the
		// static field.
		instance = this;

		if (prisonList)
		{
			unlocked = type == Type.Dark ? GetDark() : GetApprehended();
			tooltip.Text = TextSystem.SetButtonString(Texts.common[183] + "\n" + Texts.common[139]);
		}
		else
		{
			tooltip.Text = TextSystem.SetButtonString(Texts.common[138] + "\n" + Texts.common[139]);
			unlocked = UnlockedBosses();
		}
		List<string> names = new();
		for (int i = 0; i < unlocked.Length; i++)
		{
			if (prisonList)
			{
				if (prisonRedirect.TryGetValue((Entity.IDs)unlocked[i], out Entity.IDs redirect)) names.Add(Texts.enemyNames[redirect]);
				else names.Add(Texts.enemyNames[(Entity.IDs)unlocked[i]]);
			}
			else
			{
				// CoffeeMan has no name and mainID 1, so its entry reads as CoffeeGuy, the middle
				// of its three enemies; TosterAxis has no enemies and depends on its name here.
				if (bossData[(Bosses)unlocked[i]].name?.Length > 1) names.Add(bossData[(Bosses)unlocked[i]].name);
				else names.Add(Texts.enemyNames[bossData[(Bosses)unlocked[i]].enemies[bossData[(Bosses)unlocked[i]].mainID]]);
			}
		}
		list.options = names.ToArray();
		list.SetUp();
		list.Visible = true;
		// Draws the portrait and info for the initially selected entry, since no scroll event has
		// fired yet.
		ListScrolled();
	}
	/// <summary>
	/// Non-null only while a prison description is open; _Process blocks the close key until it
	/// completes.
	/// </summary>
	private SignalAwaiter textClosed;
	/// <summary>
	/// Player input is forced off every frame the menu lives, and pressing Main.keys[5] disables
	/// the list, frees the menu and hands input back.
	/// </summary>
	public override void _Process(double delta)
	{
		if (textClosed is not null)
		{
			if (!textClosed.IsCompleted) return;
			textClosed = null;
			// Re-enabling is deferred so the list only resumes after the current frame has been
			// handled.
			list.SetDeferred(Node.PropertyName.ProcessMode, (int)ProcessModeEnum.Inherit);
		}

		Player.instance.canInput = false;
		if (Input.IsActionJustPressed(Main.keys[5]))
		{
			list.ProcessMode = ProcessModeEnum.Disabled;
			Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
			QueueFree();
			Player.instance.canInput = true;
		}
	}
	/// <summary>
	/// Replaces the portrait: the old one is freed and a fresh scene is instanced from the entity
	/// ID, or from the boss's icon ?? enemies[0]. Position prefers the entity's own listOffset,
	/// then the boss portraitOffset, then (50, 80).
	/// </summary>
	private void ListScrolled()
	{
		if (IsInstanceValid(icon)) icon.QueueFree();
		icon = prisonList ?
			GD.Load<PackedScene>("res://Objects/Characters/" + (Entity.IDs)unlocked[list.current] + ".tscn").Instantiate<Entity>()
			: GD.Load<PackedScene>("res://Objects/Characters/" + (bossData[(Bosses)unlocked[list.current]].icon ?? bossData[(Bosses)unlocked[list.current]].enemies[0]) + ".tscn").Instantiate<Entity>();
		icon.noShading = true;
		icon.collider.Disabled = true;
		holder.AddChild(icon);
		if (icon.listOffset != Vector2.Zero) icon.Position = icon.listOffset;
		else if (!prisonList && bossData[(Bosses)unlocked[list.current]].portraitOffset is not null) icon.Position = bossData[(Bosses)unlocked[list.current]].portraitOffset.Value;
		else icon.Position = new(50, 80);
		// The entity script is frozen, but its AnimationPlayer and valid extras are set to Always
		// so the portrait still animates.
		icon.ProcessMode = ProcessModeEnum.Disabled;
		if (icon.anim is not null)
		{
			icon.anim.ProcessMode = ProcessModeEnum.Always;
			icon.ZIndex = 10;
			if (icon.extras is not null && icon.extras.Length > 0) for (int i = 0; i < icon.extras.Length; i++) if (IsInstanceValid(icon.extras[i])) icon.extras[i].ProcessMode = ProcessModeEnum.Always;
			if (prisonList)
			{
				Entity.IDs id = (Entity.IDs)unlocked[list.current];
				if (prisonRedirect.TryGetValue(id, out Entity.IDs redirect)) id = redirect;
				// Uses the redirected ID's default idle; if the portrait scene lacks that
				// animation it falls back to "Idle".
				string anim = BattleDR.enemyData[id].defaultIdle.ToString();
				if (!icon.anim.HasAnimation(anim)) anim = "Idle";
				icon.anim.CallDeferred(AnimationPlayer.MethodName.Play, anim);
			}
			else icon.anim.CallDeferred(AnimationPlayer.MethodName.Play, bossData[(Bosses)unlocked[list.current]].anim.ToString());
			
			// Queued after Play so the first frame of the animation is applied immediately instead
			// of showing the rest pose.
			icon.anim.CallDeferred(AnimationMixer.MethodName.Advance, 0);
		}

		if (prisonList)
		{
			info.Visible = false;
			return;
		}
		StringBuilder text = new();
		text.Append(Texts.common[140] + "\n\t");
		for (int i = 0; i < bossData[(Bosses)unlocked[list.current]].party.Length; i++) text.Append("[img=16]res://Sprites/Menus/Menu Sprites/" + bossData[(Bosses)unlocked[list.current]].party[i] + "Icon.tres[/img] ");
		text.Append("\n\n" + Texts.common[141] + " ");
		// battleMem stores {wins, fewest turns}; a boss never won shows 0 wins and "--".
		if (SaveFile.current.battleMem.TryGetValue((Bosses)unlocked[list.current], out int[] battleResult)) text.Append(battleResult[0] + "\n" + Texts.common[142] + " " + battleResult[1]);
		else text.Append("0\n" + Texts.common[142] + " --");
		info.Text = text.ToString();
	}
	/// <summary>
	/// Prison entries open their description and keep the menu alive. A boss entry stores its
	/// coroutine in Main.inEvent and frees the menu, with TosterAxis routed to the fighting-game
	/// refight.
	/// </summary>
	private void ListSelected()
	{
		if (prisonList)
		{
			Entity.IDs id = (Entity.IDs)unlocked[list.current];
			if (prisonRedirect.TryGetValue(id, out Entity.IDs redirect)) id = redirect;
			string[] prisonText = Texts.prisonDesc[id];
			Texts.TextBlock[] newPrisonText = new Texts.TextBlock[prisonText.Length];
			for (int i = 0; i < prisonText.Length; i++) newPrisonText[i] = new() { text = prisonText[i] };
			TextSystem.SingleText(newPrisonText);
			list.ProcessMode = ProcessModeEnum.Disabled;
			textClosed = TextSystem.instance.ToSignal(TextSystem.instance, TextSystem.SignalName.DiagEnd);
			return;
		}
		if (unlocked[list.current] == (int)Bosses.TosterAxis) Main.inEvent = Coroutine.Start(AxisRefight());
		else Main.inEvent = Coroutine.Start(BattleProcess((Bosses)unlocked[list.current]));
		QueueFree();
	}
	/// <summary>
	/// Runs the fighting-game scene under the camera instead of a normal battle; there is no save
	/// snapshot or party swap here. A loss silences the music and fades to white before the shared
	/// ending.
	/// </summary>
	private IEnumerator AxisRefight()
	{
		yield return StartMemoryMes();
		Node2D holder = GD.Load<PackedScene>("res://Objects/Events/FightingGameRetry.tscn").Instantiate<Node2D>();
		CameraController.instance.AddChild(holder);
		FightingGame fighting = holder.GetNode<FightingGame>("Controller");
		holder.ZIndex = 4096;
		fighting.isMemory = true;
		yield return Coroutine.Wait(10);
		Audio.PlaySound("snd_weaponpull.wav");
		for (int i = 0; i < 2; i++) fighting.fighters[i].anim.Play("Idle");
		yield return CameraController.WaitTransition(Main.colorClear, 30);
		fighting.Start(true);
		while (fighting.active) yield return null;
		bool fightWon = !fighting.lost;
		if (!fightWon)
		{
			Audio.ChangeMusic(null);
			yield return CameraController.WaitTransition(Main.colorWhite, 100);
		}
		holder.QueueFree();
		yield return Coroutine.Wait(30);
		yield return EndMemory(Bosses.TosterAxis, fightWon);
	}
	/// <summary>
	/// Waits for any running audio routine, fades back in and restarts room music. On a win the
	/// array is updated in place through the dictionary's reference: {2,7} won in 5 turns becomes
	/// {3,5}, and a first win in 9 turns adds {1,9}.
	/// </summary>
	private IEnumerator EndMemory(Bosses boss, bool won)
	{
		while (Audio.routine is not null && !Audio.routine.done) yield return null;
		yield return CameraController.WaitTransition(Main.colorClear, 120);
		Room.current.DoMusic(-1);
		if (won)
		{
			if (SaveFile.current.battleMem.TryGetValue(boss, out int[] result))
			{
				result[0]++;
				if (BattleDR.lastTurns < result[1]) result[1] = BattleDR.lastTurns;
			}
			else SaveFile.current.battleMem.Add(boss, new int[2] { 1, BattleDR.lastTurns });
		}
	}
	/// <summary>
	/// Shows the start dialog, then fades the music over 1.5 and the screen to white before the
	/// fight is built.
	/// </summary>
	private IEnumerator StartMemoryMes()
	{
		yield return TextSystem.Routine("BattleMemStart");
		Audio.ChangeMusic(null, 1.5f);
		yield return CameraController.WaitTransition(Main.colorWhite, 120);
	}
	/// <summary>
	/// HP is captured before the party swap and restored at the very end, so the replay's heal and
	/// damage never reach the real party.
	/// </summary>
	private IEnumerator BattleProcess(Bosses boss)
	{
		// Cleared here and only read when EndMemory is called, so a win counts only if this is set
		// to true during the battle.
		won = false;
		int[] hp = Party.GetPartyHP();
		yield return StartMemoryMes();
		// Anything the battle writes to the save, except play time, is discarded when this clone
		// is restored.
		SaveFile snapshot = (SaveFile)SaveFile.current.Clone();
		Party.ChangeParty(bossData[boss].party);
		Party.Heal(false);
		if (boss != Bosses.TosterAxis)
		{
			// A musicPitch left at 0 plays at pitch 1.
			Coroutine battle = Coroutine.Start(BattleDR.StartBattle(null, false, bossData[boss].enemies, null, bossData[boss].music == criminalTheme ? Audio.criminalTheme : new()
			{
				stream = GD.Load<AudioStream>(bossData[boss].music),
				pitch = bossData[boss].musicPitch == 0 ? 1 : bossData[boss].musicPitch
			}, false, bossData[boss].message, bossData[boss].BG, bossData[boss].battleOffset, bossData[boss].eventBattle));
			yield return null;
			// Set one frame after the battle coroutine starts, marking the result as a memory
			// battle.
			BattleDR.lastResult = BattleDR.EndState.BattleMemory;
			while (BattleDR.current == null) yield return null;
			var battleStarted = BattleDR.current.ToSignal(BattleDR.current, BattleDR.SignalName.BattleStarted);
			while (!battleStarted.IsCompleted || BattleDR.current.started) yield return null;
			battle = Coroutine.Start(BattleDR.current.FinalizeBattle(null, true));
			while (!battle.done) yield return null;
			int[] time = SaveFile.current.time;
			// Assigns a fresh clone, so later changes do not write into the snapshot; time is
			// carried over, and battleMem is updated afterwards on this restored save so the
			// record persists.
			SaveFile.current = (SaveFile)snapshot.Clone();
			SaveFile.current.time = time;
			Party.ChangeParty(SaveFile.current.activeParty);
			Party.Heal(false);
			yield return null;
			// Resets visuals the battle leaves behind: room tint, bullet board and battle
			// background.
			Room.current.Modulate = Main.colorWhite;
			Main.SetActive(DWMenu.instance.bulletBoardPivot, false);
			DWMenu.instance.battleBG.Modulate = Main.colorClear;
			yield return EndMemory(boss, won);
		}
		Party.SetPartyHP(hp);
	}
}
