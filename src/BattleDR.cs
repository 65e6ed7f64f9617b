/*
 * Sets up and runs a turn-based battle scene on a Node2D that attaches itself to the camera. The
 * static current field holds the live battle, and the static helpers (NewEnemy, ReplaceEnemy,
 * Abort, Retry) all act on it. StartBattle loads the enemy templates through LoadData, builds
 * party and enemy entities, slides them into formation, then either snapshots the starting items,
 * money and HP into reloadStats or restores them from it, so Retry can replay a lost fight.
 * Dialogue runs through the parallel diag and portraits queues, which UpdateDiag, AdvanceDiag and
 * EndDiag consume from the front.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public partial class BattleDR : Node2D
{
	/// <summary>
	/// Assigned in _EnterTree and again in StartBattle; the static helpers below dereference it, so
	/// they need a battle to exist. Abort can set it back to null.
	/// </summary>
	public static BattleDR current;
	/// <summary>
	/// Base draw order: the battle node sits at sort - 1000, party members at sort + party index,
	/// and enemies at sort + enemy count.
	/// </summary>
	const int sort = 2000;
	/// <summary>
	/// Length of the formation slide; the loop runs while time &lt;= introTime + 1, and positions
	/// reach their targets at boardSpeed (20).
	/// </summary>
	const int introTime = 20;
	const int defendTP = 16;
	const int grazeTP = 3;
	const int maxShoot = 5;
	const int defaultIframe = 40;
	/// <summary>
	/// Graze circle radius with no equipment bonus; StartBattle scales it per battle.
	/// </summary>
	const int defaultGrazeSize = 11;
	const int grazeDelay = 60;
	public State state;
	const int overlaySize = 13;
	Sprite2D background;
	public BulletBoards.SoulType defaultSoul;
	public BulletBoards.SoulType currentMode;
	/// <summary>
	/// Filled once by LoadData, keyed by the enum value parsed from each resource's name; NewEnemy
	/// duplicates these templates rather than using them directly.
	/// </summary>
	public static Dictionary<Entity.IDs, Battlers> enemyData;
	public static Dictionary<Entity.IDs, string[]> blurbText;
	StringName lastAttack;
	Battlers specialCaller;
	Color soulColor;
	public float shootCD;
	public float iFrames;
	const string statReplace1 = "@VAR@";
	const string statReplace2 = "@TURNS@";
	const string atcolor = "[color=#ca3a3aff]";
	const string dfcolor = "[color=#535bd6ff]";
	const string colorTagEnd = "[/color]";
	const string neutralColor = "[color=#555555]";
	public float grazeCD;
	public float grazeTimer;
	const float textBarLength = 15f;
	public float skillCD;
	public BulletBoards activeBoard;
	Enemy caller;
	const float boardSpeed = 20f;
	public const float soulSpeed = 60;
	public const float defaultShootCD = 10f;
	const float dodgeTime = 15f;
	bool skipMesOverride;
	/// <summary>
	/// Also serves as the per-point graze growth factor in StartBattle.
	/// </summary>
	public const float damageRand = 0.1f;
	public static EndState lastResult = EndState.None;
	public Coroutine busy;
	public Coroutine events;
	public Coroutine action;
	AudioStream owMusic;
	/// <summary>
	/// Null until the first StartBattle of an encounter finishes its intro. Once set, later
	/// StartBattle calls restore from it instead of taking a new snapshot, and Retry reads .Value,
	/// which throws if it is null.
	/// </summary>
	public static StartStats? reloadStats;
	public bool isEnding;
	public bool forceEnd;
	public Entity.IDs[] initialGroup;

	List<Texts.BattleMes> messages;
	byte checkingStats;
	public Node2D syrupMode;
	Vector2 lastSoulDir, lastActualDir;
	/// <summary>
	/// Loads enemy templates and blurbs only when they are missing or reload is true; a reload
	/// replaces both dictionaries outright.
	/// </summary>
	public static void LoadData(bool reload = false)
	{
		if (enemyData == null | reload)
		{
			enemyData = [];
			blurbText = [];
			// GetAsText(true) drops carriage returns, so the header and end-of-block comparisons
			// below see clean lines.
			var blurbs = FileAccess.Open(Texts.textFolder + "Blurbs.txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n');
			BattleData battleData = GD.Load<BattleData>("res://Data/Battlers.tres");
			for (int i = 0; i < battleData.enemies.Length; i++)
			{
				// Enum.Parse throws if a resource name is not an Entity.IDs member, and Add throws
				// if two resources share a name.
				Entity.IDs id = (Entity.IDs)Enum.Parse(typeof(Entity.IDs), battleData.enemies[i].ResourceName);
				enemyData.Add(id, battleData.enemies[i]);

				for (int j = 0; j < blurbs.Length; j++)
				{
					// A block starts at the line "@" + resource name. Because blurbText.Add sits
					// inside this loop, a second header for the same enemy would throw.
					if (blurbs[j] == '@' + battleData.enemies[i].ResourceName)
					{
						List<string> blockLines = [];
						for (int k = j + 1; k < blurbs.Length; k++)
						{
							// Any line shorter than three characters, such as a blank separator
							// line, ends the block.
							if (blurbs[k].Length < 3)
							{
								break;
							}
							else
							{
								blockLines.Add(blurbs[k]);
							}
						}
						blurbText.Add(id, [.. blockLines]);
					}
				}
			}
		}
		// Battle messages are checked separately, so an empty message table is refilled even when
		// enemy data was already loaded.
		if (((Texts.battleMes == null) || (Texts.battleMes.Count < 1)) | reload)
		{
			Texts.SetBattleMes();
		}
	}
	/// <summary>
	/// Plays the horn, waits 17 time units, plays it again at 1.1 pitch, then waits 23 more;
	/// StartBattle holds on this for 40 units in all.
	/// </summary>
	public static IEnumerator IntroNoise()
	{
		Audio.PlaySound("snd_tensionhorn_ch1.wav");
		var time = 0f;
		while (time < 17)
		{
			yield return null;
			time += Main.deltaTime;
		}
		Audio.PlaySound("snd_tensionhorn_ch1.wav", pitch: 1.1f);
		time = 0;
		while (time < 23f)
		{
			yield return null;
			time += Main.deltaTime;
		}
	}
	public static IEnumerator StartBattleWait(Enemy caller, bool useOWBG = false, Entity.IDs[] enemies = null, List<Entity> enemyEntities = null, Audio.AudioBlock music = null, bool quickIntro = false, int overrideIntroMessage = -1, PackedScene customBG = null, Vector2? startOffset = null, EventBattle isEvent = EventBattle.None)
	{
		yield return StartBattle(caller, useOWBG, enemies, enemyEntities, music, quickIntro, overrideIntroMessage, customBG, startOffset, isEvent);
		// The awaiter is created only after setup finishes, so it completes on the next
		// BattleConcluded emission after that point.
		var signal = Main.instance.ToSignal(Main.instance, Main.SignalName.BattleConcluded);
		while (!signal.IsCompleted)
		{
			yield return null;
		}
	}
	/// <summary>
	/// Starts the lost battle again after a game over. The old battle node is dropped as it stands,
	/// and StartBattle, finding reloadStats set, puts items, money and HP back as they first were.
	/// </summary>
	public static IEnumerator Retry()
	{
		var stats = reloadStats.Value;
		var old = current;
		// The soul may have been moved under another node during the lost turn. It goes back to
		// DWMenu so that freeing the old battle does not take the soul with it.
		if (old.soul.GetParent() != DWMenu.instance)
		{
			old.soul.Reparent(DWMenu.instance);
		}
		// The new StartBattle subscribes its own handlers, so the old battle's handlers are
		// removed to keep them from firing twice.
		DWMenu.instance.soulGrazebox.AreaEntered -= old.Graze;
		DWMenu.instance.soulGrazebox.AreaExited -= old.LeaveGraze;
		// The lost turn's box was left open by the game over.
		DWMenu.instance.bulletBoard.Visible = false;
		// StartBattle keeps the stream in the player as the music to return to afterwards.
		Audio.music.Stream = old.owMusic;
		// current stays on the old battle until StartBattle replaces it, so events waiting for
		// the battle to close don't take the retry for its end.
		old.QueueFree();
		yield return StartBattle(old.caller, stats.bg, stats.enemies, null, stats.audioBlock, false, stats.mes, stats.customBG, stats.startOffset, stats.isEvent);
	}
	/// <summary>
	/// Finds og's slots by reference in both lists. If og is absent, the index stays 0 and slot 0
	/// is overwritten.
	/// </summary>
	public static Battlers ReplaceEnemy(Battlers og, Entity.IDs id, bool keepHP = true, bool keepMercy = true)
	{
		var arrayPos = 0;
		var allPos = 0;
		for (int i = 0; i < current.allBattlers.Count; i++)
		{
			if (current.allBattlers[i] == og)
			{
				allPos = i;
			}
		}
		for (int i = 0; i < current.enemies.Count; i++)
		{
			if (current.enemies[i] == og)
			{
				arrayPos = i;
			}
		}
		// addToArrays is false, so the lists keep their length and the new enemy takes og's slots
		// directly.
		var newEnemy = NewEnemy(id, og.entity.GlobalPosition, false);
		current.enemies[arrayPos] = newEnemy;
		current.allBattlers[allPos] = newEnemy;
		newEnemy.posID = arrayPos;
		if (keepHP)
		{
			// Keeps the HP fraction, with 1 as the floor. For example, og at 50% and a new MAXHP
			// of 200 gives Lerp(1, 200, 0.5) = 100.5, which truncates to 100.
			newEnemy.HP = (int)Mathf.Lerp(1f, newEnemy.MAXHP, og.HPPercent());
		}
		if (keepMercy)
		{
			newEnemy.spare = og.spare;
		}
		newEnemy.startPos = og.startPos;
		// Only og's entity is freed; its Battlers data simply drops out of both lists.
		og.entity.QueueFree();
		return newEnemy;
	}
	/// <summary>
	/// Needed after bulk creation: NewEnemy reads enemies.Count - 1 before adding, so the first
	/// enemy gets -1 and the second gets 0.
	/// </summary>
	void ResetEnemyPosID()
	{
		for (int i = 0; i < enemies.Count; i++)
		{
			enemies[i].posID = i;
		}
	}
	public int turn;
	public int currentActor;
	public static Battlers NewEnemy(Entity.IDs id, Vector2 startP, bool addToArrays = true, bool first = false)
	{
		// A shallow duplicate, so HP and mercy changes in battle stay off the template in
		// enemyData.
		var enemy = (Battlers)enemyData[id].Duplicate(false);
		// Scene path uses overrideEntity when it is set, otherwise the enemy's own id.
		var entity = (Entity)GD.Load<PackedScene>("res://Objects/Characters/" + (enemy.overrideEntity != Entity.IDs.None ? enemy.overrideEntity : id).ToString() + ".tscn").Instantiate(0);
		current.AddChild(entity);
		enemy.entity = entity;
		enemy.id = id;
		enemy.name = Texts.enemyNames[enemy.id];
		// With its trigger disabled and collision layers cleared, the battle copy neither fires
		// overworld interactions nor collides.
		if (entity.trigger != null)
		{
			entity.trigger.ProcessMode = ProcessModeEnum.Disabled;
		}
		entity.direction = Entity.Direction.East;
		entity.CollisionLayer = 0;
		entity.CollisionMask = 0;
		enemy.posID = current.enemies.Count - 1;
		entity.battleData = enemy;
		if (entity.anim != null)
		{
			if (entity.battleData.animOverrides?.Count > 0)
			{
				entity.replaceAnim.AddRange(entity.battleData.animOverrides);
			}
			enemy.SetAnim();
		}
		entity.GlobalPosition = startP;
		enemy.enemy = true;
		if (addToArrays)
		{
			current.allBattlers.Add(enemy);
			current.enemies.Add(enemy);
		}
		// Read after the Add, so the first enemy of a fresh battle draws at sort + 1.
		entity.ZIndex = sort + current.enemies.Count;
		if (enemy.HasMeta(darkTag))
		{
			enemy.resistArrest = 100;
		}
		// On a BattleMemory replay, enemies created with first set, except CoffeeGuy, lose their
		// apprehend, spare and defeat event hooks.
		if (lastResult == EndState.BattleMemory & first && enemy.id != Entity.IDs.CoffeeGuy)
		{
			enemy.callOnApprehend = Acts.IDs.None;
			enemy.callOnSpared = Acts.IDs.None;
			enemy.callEventOnDefeat = Acts.IDs.None;
		}
		return enemy;
	}
	public static int lastSpare;
	public static int lastDefeat;
	public static int lastCapture;
	public static int lastTurns;
	public int turnsSinceLastAtk;

	public int TP;


	public int option;
	public int maxOption;
	public int tpPreview;
	public int selectedLast;
	public int turnDamageTaken;
	public int extraTP;
	public int[] blockedCommands;
	public IBullet lastHurt;
	public List<string> diag;
	public List<string> portraits;


	int[] possible;


	public int lastMes;
	public int mesCount;
	public int prizeM;
	public int prizeE;
	public Battlers currentlyActing;
	public EndState lastPotentialEndState;
	bool doBG;
	bool grazed;
	bool firstMes;
	bool playerSelect;
	RichTextLabel currentDiagText;
	public bool started;
	public CharacterBody2D soul;
	public bool spareAble, specialWarning;
	public EventBattle eventBattle;

	Vector3[] partyStartPos;
	public Node2D shield;
	public Node2D customBG;

	public override void _EnterTree()
	{
		current = this;
	}
	public static IEnumerator StartBattle(Enemy caller, bool useOWBG = false, Entity.IDs[] enemies = null, List<Entity> enemyEntities = null, Audio.AudioBlock music = null, bool quickIntro = false, int overrideIntroMessage = -1, PackedScene customBG = null, Vector2? startOffset = null, EventBattle isEvent = EventBattle.None)
	{
	// Retrying from a game over is allowed only when the battle began inside an event.
	GameOver.repeatable = Main.inEvent != null;
		if (Acts.instance == null)
		{
			Acts.instance = new Acts();
		}
		DWMenu.instance.battleText.Text = "";
		DWMenu.instance.mainBox.Visible = false;
		SaveFile.current.values[(int)SaveFile.Values.battleEncounters]++;
		// A custom background counts as keeping the overworld view, so no background sprite is
		// built.
		if (customBG != null)
		{
			useOWBG = true;
		}
		startOffset ??= Vector2.Zero;
		lastResult = EndState.None;
		lastSpare = 0;
		lastDefeat = 0;
		lastCapture = 0;
		LoadData();
		Main.instance.screenInfo.Text = "";
		// Keeps the soul's hitbox from colliding with its own graze area.
		DWMenu.instance.soulHitbox.AddException(DWMenu.instance.soulGrazebox);
		Player.instance.canInput = false;
		Player.entity.StopMoving();
		// The new node is pushed onto the camera and announced through BattleObjectSet before the
		// one-frame wait; _EnterTree assigns current again when it enters the tree.
		current = new(){Name = "Battle", ZIndex = sort - 1000};
		CameraController.instance.AddChild(current);
		Main.instance.EmitSignal(Main.SignalName.BattleObjectSet);
		if (caller != null && IsInstanceValid(caller.emoticonObj))
		{
			caller.emoticonObj.Free();
		}
		yield return null;
		Room.current.ZIndex = -3000;
		Room.current.ProcessMode = ProcessModeEnum.Disabled;
		// The room is hidden and paused only after that frame has passed.
		current.overrideMes = overrideIntroMessage;
		current.initialGroup = enemies;
		if (isEvent != EventBattle.None)
		{
			current.eventBattle = isEvent;
		}
		if (DWMenu.instance.soulGrazebox != null)
		{
			DWMenu.instance.soulGrazebox.AreaEntered += current.Graze;
			DWMenu.instance.soulGrazebox.AreaExited += current.LeaveGraze;
		}
		// The caller's battle animation and the horn intro play only when there is a caller and
		// quickIntro is false.
		if (caller != null && !quickIntro)
		{
			current.caller = caller;
			caller.anim.ProcessMode = ProcessModeEnum.Always;
			caller.anim.Play(caller.battleAnim);
		var introRoutine = Coroutine.Start(IntroNoise());
			while (!introRoutine.done)
			{
				yield return null;
			}
		}
		// Overworld music is remembered only outside events; Retry writes it back into the player
		// before calling this again.
		if (Main.inEvent == null)
		{
			current.owMusic = Audio.music.Stream;
		}
		Audio.ChangeMusic((Audio.AudioBlock)null, 0.5f);
		current.doBG = !useOWBG;
		Room.UpdateEntityList();
		foreach (Entity entity in Room.current.entities)
		{
			Main.SetActive(entity, false);
		}
		Player.SetActive(false, true);
		current.partyStartPos = new Vector3[SaveFile.current.activeParty.Count];
		if (!useOWBG)
		{
			current.background = new Sprite2D();
		}
		var positions = new List<Vector2>();
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			// Party members are appended before any enemy, so positions[x] and allBattlers[x] line
			// up in the slide loop and party index equals x.
			current.allBattlers.Add(Party.party[SaveFile.current.activeParty[i]]);
			var loaded = (Entity)GD.Load<PackedScene>("res://Objects/Characters/" + Party.party[SaveFile.current.activeParty[i]].id + ".tscn").Instantiate();
			// On a retry, HP is taken from the snapshot before the HUD is drawn.
			if (reloadStats != null)
			{
				current.allBattlers[^1].HP = reloadStats.Value.hp[i];
			}
			current.allBattlers[^1].entity = loaded;
			current.allBattlers[^1].id = loaded.id;
			current.allBattlers[^1].posID = i;
			current.allBattlers[^1].selectedAction = null;
			current.allBattlers[^1].atkMod = null;
			current.allBattlers[^1].defMod = null;
			current.allBattlers[^1].actTarget = null;
			current.allBattlers[^1].acted = false;
			current.AddChild(loaded);
			loaded.trigger.ProcessMode = ProcessModeEnum.Disabled;
			loaded.direction = Entity.Direction.West;
			loaded.animMod = Entity.AnimMods.DW;
			loaded.battleData = current.allBattlers[^1];
			loaded.CollisionLayer = 0;
			loaded.CollisionMask = 0;
			loaded.UpdateAnim(true);
			current.party.Add(current.allBattlers[^1]);
			if (i == 0)
			{
				loaded.GlobalPosition = Player.entity.GlobalPosition;
			}
			else
			{
				// A missing follower throws and is caught, so that member starts on the player,
				// and its oEntity below is null.
				try
				{
					loaded.GlobalPosition = Player.instance.followers[i - 1].GlobalPosition;
				}
				catch
				{
					loaded.GlobalPosition = Player.entity.GlobalPosition;
				}
			}
			if (i == 0)
			{
				current.allBattlers[^1].oEntity = Player.entity;
			}
			else
			{
				try
				{
					current.allBattlers[^1].oEntity = Player.instance.followers[i - 1];
				}
				catch
				{
					current.allBattlers[^1].oEntity = null;
				}
			}
			positions.Add(loaded.Position);
			loaded.ZIndex = sort + i;
			loaded.doTrail = true;
			DWMenu.instance.partyHUDs[i].battleStuff.Visible = true;
		}
		var hasCriminal = false;
		// enemies must be non-null. Only the first three get entities; the rest wait in
		// extraEnemies.
		for (int i = 0; i < enemies.Length; i++)
		{
			if (i >= 3) //overflow?
			{
				current.extraEnemies.Add(enemies[i]);
			}
			else
			{
				// Defaults to 200 units right of the battle origin unless a matching overworld
				// entity gives a starting point.
				var pos = current.GlobalPosition + new Vector2(200f, 0);

				if (enemyEntities?.Count > 0 && i < enemyEntities.Count)
				{
					pos = enemyEntities[i].GlobalPosition;
				}

				var enemy = NewEnemy(enemies[i], pos, first: true); //load everything
				positions.Add(enemy.entity.Position);
				// Any outlaw other than Warden switches the default soul to Shoot below.
				if (enemy.isOutlaw && (enemy.id != Entity.IDs.Warden))
				{
					hasCriminal = true;
				}
			}
		}
		// Repairs the -1 based posIDs that NewEnemy assigned during the loop.
		current.ResetEnemyPosID();
		current.EnemyAnims(false);
		DWMenu.instance.tpVar = 0;
		Party.UpdateHUD();
		DWMenu.instance.Visible = true;
		DWMenu.instance.showHP = -200f;
		DWMenu.instance.battleCover.Visible = true;
		current.soul = DWMenu.instance.soulBody;
		current.soul.Visible = false;
		if (customBG != null)
		{
			current.AddChild(current.customBG = customBG.Instantiate<Node2D>());
			current.customBG.Modulate = Main.colorClear;
		}
		// Linear slide with factor min(time / 20, 1). At time 10 each battler is halfway, and from
		// 20 until the loop ends at 21 it holds its target.
		for (float time = 0; time <= introTime + 1; time += Main.deltaTime)
		{

			for (int x = 0, enemyIndex = 0; x < current.allBattlers.Count; x++)
			{
				Vector2 dest;
				if (current.allBattlers[x].enemy)
				{
					// Enemies mirror the party's layout table across the X axis. The row is picked
					// by enemy count, and enemyIndex counts only enemies, so it indexes within that
					// row. A lone enemy sits 20 units lower, and a pair is shifted up by 16. The
					// vertical step reuses defendTP (16).
					dest = new Vector2(-partyPos[current.enemies.Count - 1][enemyIndex].X, partyPos[current.enemies.Count - 1][enemyIndex].Y) + Vector2.Down * (current.enemies.Count == 1 ? -20 : defendTP) + current.allBattlers[x].positionOffset;
					if (enemies.Length == 2)
					{
						dest += Vector2.Up * 16;
					}
					dest += startOffset.Value;
					current.allBattlers[x].startPos = dest;
					enemyIndex++;

				}
				else
				{
					// time is exactly 0 only on the first pass, so the start animation is set
					// once.
					if (time == 0)
					{
						current.allBattlers[x].entity.currentAnim = Entity.Animations.BattleStart;
					}
					dest = partyPos[SaveFile.current.activeParty.Count - 1][x];
				}
				current.allBattlers[x].entity.Position = positions[x].Lerp(dest, Mathf.Min(time / boardSpeed, 1f));
			}

			yield return null;
		}
		if (music == null)
		{
			// With no music given, the theme is chosen by the KanakoLeading flag.
			Audio.ChangeMusic(SaveFile.HasFlag(SaveFile.Flags.KanakoLeading) ? defaultKTheme : defaultBTheme, pitch: 1);
		}
		else
		{
			Audio.ChangeMusic(music, 0.5f);
		}
		Audio.PlaySound("snd_weaponpull.wav");
		for (int i = 0; i < current.allBattlers.Count; i++)
		{
			current.allBattlers[i].entity.doTrail = false;
		}
		CameraController.Transition(Main.colorClearB);
		// The BunBun intro event plays only on a fresh fight; retries and memory replays go
		// straight to the parry soul animation.
		if (current.eventBattle == EventBattle.BunBun)
		{
			if (reloadStats == null && lastResult != EndState.BattleMemory)
			{
				yield return Acts.BunBunIntroEvent();
			}
			else
			{
				yield return ParrySoulChangeAnim(true);
			}
		}
		else if (hasCriminal)
		{
			current.defaultSoul = BulletBoards.SoulType.Shoot;
			yield return ShootSoulChangeAnim();
		}
		else
		{
			current.soul.RotationDegrees = 0f;
		}
		current.started = true;
		current.state= State.Next;
		GameOver.instance = null;
		current.soul.TopLevel = false;
		yield return null;
		if (reloadStats == null)
		{
			// First completed start: the item list is copied so later use does not change the
			// snapshot.
			reloadStats = new StartStats()
			{
				items = [.. SaveFile.current.dwItems],
				hp = new int[SaveFile.current.activeParty.Count],
				money = SaveFile.current.dollars,
				enemies = enemies,
				audioBlock = music,
				bg = useOWBG,
				special = lastResult == EndState.Special,
				mes = overrideIntroMessage,
				roomMod = Room.current.Modulate,
				startOffset = startOffset.Value,
				isEvent = isEvent,
				customBG = customBG
			};
			for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
			{
				// StartStats? is a nullable struct, so .Value is a copy, but hp is an array
				// reference, so these writes land in the stored snapshot.
				reloadStats.Value.hp[i] = Party.party[SaveFile.current.activeParty[i]].HP;
			}
		}
		else
		{
			// Retry path: items, money, room tint and HP are put back from the snapshot, and a
			// Special result is carried over.
			SaveFile.current.dwItems = new List<Items.IDs>(reloadStats.Value.items);
			SaveFile.current.dollars = reloadStats.Value.money;
			Room.current.Modulate = reloadStats.Value.roomMod;
			for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
			{
				Party.party[SaveFile.current.activeParty[i]].HP = reloadStats.Value.hp[i];
			}
			if (reloadStats.Value.special)
			{
				lastResult = EndState.Special;
			}
			Party.UpdateHUD();
		}
		var grazeBonus = 0;
		for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
		{
			var member = Party.party[SaveFile.current.activeParty[i]];
			for (int e = 0; e < member.EQUIP.Length; e++)
			{
				// An EQUIP entry of -1 is an empty slot. Every graze bonus across the active party
				// is summed.
				if (member.EQUIP[e] > -1 && Texts.items[(Items.IDs)member.EQUIP[e]].grazeSize > 0)
				{
					grazeBonus += Texts.items[(Items.IDs)member.EQUIP[e]].grazeSize;
				}
			}
		}
		var grazeShape = (CircleShape2D)DWMenu.instance.soulGrazebox.GetChild<CollisionShape2D>(0).Shape;
		if (grazeBonus > 0)
		{
			DWMenu.instance.grazeExtra.Visible = true;
			// Each bonus point adds 10%. A bonus of 3 gives scale 1.3 and radius 11 × 1.3 = 14.3;
			// the visual ring uses the same scale.
			float grazeScale = 1f + grazeBonus * damageRand;
			DWMenu.instance.grazeExtra.Scale = Vector2.One * grazeScale;
			grazeShape.Radius = defaultGrazeSize * grazeScale;
		}
		else
		{
			grazeShape.Radius = defaultGrazeSize;
			DWMenu.instance.grazeExtra.Visible = false;
		}
		for (int i = 0; i < current.party.Count; i++)
		{
			// Each member adds 35 TP per necklace counted by HasEquip, capped at 100. Three
			// members with one necklace each go 35, 70, then 100 instead of 105.
			current.TP = Mathf.Min(current.TP + current.party[i].HasEquip([Items.IDs.TPNecklace]) * 35, 100);
		}
		current.EmitSignal(SignalName.BattleStarted);
	}
	public void ClearPartyActions()
	{
		for (var i = 0; i < party.Count; i++)
		{
			party[i].selectedAction = null;
		}
	}
	/// <summary>
	/// Undo for menu selection: lastActor, lastTP and consumeItems are popped together, so they
	/// must always be pushed together.
	/// </summary>
	void ReturnToPrevious()
	{
		if (lastActor.Count > 0)
		{
			currentActor = lastActor[^1];
			TP = lastTP[^1];
			lastTP.RemoveAt(lastTP.Count - 1);
			// Returns the item that the undone action had reserved.
			if (consumeItems[^1] != Items.IDs.None)
			{
				SaveFile.current.dwItems.Add(consumeItems[^1]);
			}
			consumeItems.RemoveAt(consumeItems.Count - 1);
			// Party members pulled into the undone act become free again and go back to idle.
			if (actExtra.Count > 0)
			{
				if (actExtra.ContainsKey(currentActor))
				{
					for (int i = 0; i < actExtra[currentActor].Length; i++)
					{
						Party.party[(int)actExtra[currentActor][i]].acted = false;
						Party.party[(int)actExtra[currentActor][i]].entity.currentAnim = Entity.Animations.BattleIdle;
					}
				}
				actExtra.Remove(currentActor);
			}
			allBattlers[currentActor].selectedAction = null;
			allBattlers[currentActor].entity.currentAnim = Entity.Animations.BattleIdle;
			allBattlers[currentActor].hud.SetIcon();
			lastActor.RemoveAt(lastActor.Count - 1);
			option = 0;
			UpdateMenu(0);
		}
	}
	/// <summary>
	/// Called per frame. It shows the first queued line, using battleText2 plus portrait and bleep
	/// when a portrait is queued, and reveals one more character each call until fully shown.
	/// </summary>
	void UpdateDiag()
	{
		if (diag?.Count > 0)
		{
			if (portraits?.Count > 0 && portraits[0] != null)
			{
				currentDiagText = DWMenu.instance.battleText2;
				DWMenu.instance.battlePortrait.Visible = portraits[0] != null;
				DWMenu.instance.battlePortrait.Play(portraits[0]);
				if (!TextSystem.bleepPlayer.Playing)
				{
					float volume = 1f;
					TextSystem.AssignBleep(portraits[0], ref volume);
					TextSystem.bleepPlayer.Play();
				}
			}
			else
			{
				currentDiagText = DWMenu.instance.battleText;
			}
			currentDiagText.Visible = true;
			Party.ShowBattleCommands(-1);
			currentDiagText.Text = TextSystem.SetButtonString(diag[0]);
			if (currentDiagText.VisibleRatio < 1f)
			{
				currentDiagText.VisibleCharacters += 1;
			}
			else
			{
			DWMenu.instance.battlePortrait.Stop();
				if (TextSystem.bleepPlayer.Playing)
				{
					TextSystem.bleepPlayer.Stop();
				}
			}
			// inputCD keeps the press that closed one line from also closing the next.
			if ((inputCD <= 0f) && Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
			{
				AdvanceDiag();
			}
		}
	}
	public static float inputCD;
	/// <summary>
	/// The first press finishes the typing and the second drops the line; skipskip drops it at
	/// once.
	/// </summary>
	public void AdvanceDiag(bool skipskip = false)
	{
		if (diag?.Count > 0)
		{
			if (TextSystem.bleepPlayer.Playing)
			{
				TextSystem.bleepPlayer.Stop();
			}
			if (currentDiagText.VisibleRatio < 1 && !skipskip)
			{
				currentDiagText.VisibleRatio = 1;
			}
			else
			{
				EndDiag(0);
			}
		}
	}
	/// <summary>
	/// id -1 empties the whole queue; any other value removes only the front line. portraits is
	/// trimmed in step with diag.
	/// </summary>
	public void EndDiag(int id = -1)
	{
		if (diag == null)
		{
			return;
		}
		inputCD = 5f;
		if (id == -1)
		{
			diag.Clear();
		}
		else
		{
			diag.RemoveAt(0);
		}
		TextSystem.bleepPlayer.PitchScale = 1f;
		// LinearToDb(1) is 0 dB, restoring full bleep volume after a portrait changed it.
		TextSystem.bleepPlayer.VolumeDb = Mathf.LinearToDb(1f);
		if (portraits?.Count > 0)
		{
			DWMenu.instance.battlePortrait.Visible = false;
			currentDiagText.VisibleRatio = 0;
			currentDiagText.Visible = false;
			if (id == -1)
			{
				portraits.Clear();
				return;
			}
			portraits.RemoveAt(0);
		}
		else
		{
			currentDiagText.VisibleRatio = 0;
		}
	}
	/// <summary>
	/// With nullify false, current still refers to the node queued for freeing until something
	/// replaces it.
	/// </summary>
	public static void Abort(bool nullify = true)
	{
		if (IsInstanceValid(current.activeBoard))
		{
			current.activeBoard.QueueFree();
		}
		DWMenu.instance.bulletBoard.Visible = false;
		current.QueueFree();
		if (nullify)
		{
			current = null;
		}
	}
	/// <summary>
	/// Returns true only when it started or handed off to a scripted event for this battle type.
	/// </summary>
	bool EventCheck()
	{
		switch (eventBattle)
		{
			case EventBattle.WardenTutorial:
				// Fires once per battle; the tempFlags entry blocks repeats.
				if (TP >= 40 && !tempFlags.Contains("TPMes"))
				{
					tempFlags.Add("TPMes");
					busy = Coroutine.Start(Acts.instance.WardenTutorial(1));
					return true;
				}
				break;
			case EventBattle.Honvich1:
				// A lone Honvich1 goes straight to its defeat path; otherwise any Honvich1 below
				// 25% HP triggers it.
				if (enemies.Count == 1 && enemies[0].id == Entity.IDs.Honvich1)
				{
					return HonvichDefeat(0);
				}
				else for (var i = 0; i < enemies.Count; i++)
					{
						if (enemies[i].id == Entity.IDs.Honvich1 && enemies[i].HPPercent() < 0.25f)
						{
							return HonvichDefeat(i, true);
						}
					}
				break;
			case EventBattle.Toster:
				// Waits while the first enemy has a queued turn, and overheats only once, when its
				// heat meta reaches 100.
				if (enemies[0].nextTurn != null)
					{
						return false;
					}
					if (!enemies[0].internalFlags.Contains(overheatTag) && enemies[0].GetMeta(hotGimmick).As<float>() >= 100)
					{
						busy = Coroutine.Start(Acts.instance.TosterOverheat(enemies[0]));
						return true;
					}
				break;
		}
		return false;
	}
}
