/*
 * Runs a three-round fighting minigame in which fighters[0] is steered by the keyboard through
 * Inputs and fighters[1] by EnemyAI. Start resets TP and round and launches IntroStuff as the busy
 * coroutine. While busy runs, _Process skips all fighter logic and Damage drops hits. Once busy is
 * done, each frame a fighter whose stun, knockback and move are all finished picks an action;
 * otherwise its knockback is applied or it is frozen while stunned. Cooldowns then ticks every
 * timer down by Main.deltaTime. Hits reach Damage through the fighters' trigger areas, and zero HP
 * starts KnockOut, which either opens the next round or resets everything and emits OnEnd.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

public partial class FightingGame : Node2D
{
	public static FightingGame instance;
	[Export]
	public Entity[] fighters;
	[Export]
	private AudioStream music;
	[Export]
	private Sprite2D soul;
	[Export]
	private PackedScene axisSphere, shockWave;
	[Export]
	private Node2D UI;
	[Export]
	private Node2D[] hpBars;
	[Export]
	private AnimationPlayer roundAnim;
	[Export]
	private RichTextLabel help;
	[Export]
	public Entity kanako;
	/// <summary>
	/// round runs from 1 to 3 and picks the enemy behaviour and the round-call clips; tp is capped
	/// at 100 in Damage and is spent on the hadouken and the heal.
	/// </summary>
	public int round = 1, tp, itp;
	/// <summary>
	/// kanakoHeal is also the knockback value in the hadouken's hit payload.
	/// </summary>
	private const int kanakoCost = 90, hadoukenCost = 15, kanakoHeal = 35;
	private enum Animations { Idle, Walk, BackWalk, Hurt, Attack1, Attack2, Block, Hadouken, Cheer, Heal, Surprise }
	/// <summary>
	/// The last three names are played on kanako, not on the fighters.
	/// </summary>
	private readonly Dictionary<Animations, StringName> anims = new(){
		{Animations.Idle, "Idle"},
		{Animations.Walk, "Walk"},
		{Animations.BackWalk, "BackWalk"},
		{Animations.Hurt, "Hurt"},
		{Animations.Attack1, "Attack1"},
		{Animations.Attack2, "Attack2"},
		{Animations.Block, "Block"},
		{Animations.Hadouken, "Hadouken"},
		{Animations.Cheer, "CheerBack"},
		{Animations.Heal, "SpellBack"},
		{Animations.Surprise, "SurpriseBack"}
	};
	public bool active, isMemory, lost;
	/// <summary>
	/// busy holds the intro or knockout sequence. healing is kept apart from data[0].move, so a
	/// running heal never stops the player from acting.
	/// </summary>
	private Coroutine busy, healing;
	public class FigherData
	{
		public float hp = 100, stun, knockback, hyperArmor, armorBuildup, armorTime;
		public Color color = Main.colorWhite;
		public float blockHold;
		public Entity entity;
		public Coroutine move;
		public bool block;
	}
	/// <summary>
	/// Elements stay null until Start builds them, which is why _Process checks data[0] before
	/// touching the bars.
	/// </summary>
	private FigherData[] data = new FigherData[2];
	/// <summary>
	/// projTime counts how long at least one sphere has existed and drops to 0 when proj is empty;
	/// proj holds live hadouken spheres.
	/// </summary>
	private float projTime;
	private Node2D shockwave;
	private List<Node> proj = new();
	private readonly StringName hitbox = "Hit";
	public override void _EnterTree()
	{
		instance = this;
		// Anything entering the player's trigger damages id 0, and anything entering the enemy's
		// trigger damages id 1.
		fighters[0].trigger.AreaEntered += PlayerHit;
		fighters[1].trigger.AreaEntered += EnemyHit;
	}
	public override void _Process(double delta)
	{
		// kanako is taken from the first follower whenever it is still unassigned.
		if (Player.instance?.followers?.Count > 0 && kanako == null) kanako = Player.instance.followers[0];
		// The UI slides to y 0 while active and to -70 otherwise.
		UI.Position = new Vector2(0, Mathf.Lerp(UI.Position.Y, active ? 0 : -70, Main.deltaTime * 0.1f));
		if (data != null && data.Length > 0 && data[0] != null)
		{
			for (int i = 0; i < 2; i++)
			{
				// The bar scale is hp/100, floored at 0 so overkill never goes negative; for
				// example, hp 35 gives 0.35.
				hpBars[i].Scale = new Vector2(Mathf.Max(0, data[i].hp / 100f), 1);
				// The tint eases back toward the fighter's colour, so the red and green flashes
				// set elsewhere fade out.
				fighters[i].Modulate = fighters[i].Modulate.Lerp(data[i].color, Main.deltaTime * 0.1f);
			}
		}
		if (active)
		{
			Player.instance.canInput = false;
			if (busy == null || busy.done)
			{
				for (int i = 0; i < 2; i++)
				{
					// Y is pinned to the start height, so fighters only ever move sideways.
					fighters[i].GlobalPosition = new Vector2(fighters[i].GlobalPosition.X, fighters[i].startPos.Y);
					// Knockback is checked before stun, so a fighter with both is pushed rather
					// than frozen.
					if (data[i].stun <= 0 && data[i].knockback <= 0 && (data[i].move == null || data[i].move.done))
					{
						if (i == 0) Inputs();
						else EnemyAI();
					}
					else if (data[i].knockback > 0) DoKnockback(i);
					else if (data[i].stun > 0) data[i].entity.Velocity = Vector2.Zero;
				}
				KanakoAnim();
			}
			DWMenu.instance.showHP = 5;
			BattleDR.UpdateTP(ref itp, tp, 0);
			Cooldowns();
		}
	}
	void KanakoAnim()
	{
		// This is true when healing is null or finished, so the cheer and surprise animations
		// never cut off the spell animation.
		if (healing?.done != false)
		{
			if (data[0].knockback > 0) kanako.anim.Play(anims[Animations.Surprise]);
			else kanako.anim.Play(anims[Animations.Cheer]);
		}
	}
	void DoKnockback(int i)
	{
		// Knockback is clamped to 10, so the push speed tops out at deltaTime*50. The player is
		// pushed left and the enemy right, so the player stands on the left.
		float dist = Main.deltaTime * Mathf.Clamp(data[i].knockback, 0, 10) * 5;
		if (i == 0) fighters[i].Velocity = Vector2.Left * dist;
		else fighters[i].Velocity = Vector2.Right * dist;
	}
	/// <summary>
	/// This is the punching range, and in round 1 it is also reused as the percent chance of the
	/// follow-up uppercut.
	/// </summary>
	private const int enemyDist = 50;
	/// <summary>
	/// While aiTime is above 0 the enemy backs away and cannot fire the shockwave. While blockTime
	/// is above 0 it guards. combo counts the player's melee hits that land while comboTime lasts.
	/// </summary>
	private float aiTime, blockTime, comboTime;
	private int combo;
	/// <summary>
	/// The enemy keeps hyper armour at 10 through a 10-tick windup and three more 10-tick holds
	/// under a yellow tint. It then fires a shockwave 30 px to its left and sits through 60 ticks
	/// of recovery.
	/// </summary>
	IEnumerator ToastProj()
	{
		fighters[1].Velocity = Vector2.Zero;
		fighters[1].Shake(30, 2);
		Audio.PlaySound("snd_boost.wav");
		fighters[1].anim.Play(anims[Animations.Attack2]);
		for (float i = 0; i < 10; i += Main.deltaTime)
		{
			data[1].hyperArmor = 10;
			yield return null;
		}
		fighters[1].anim.Pause();
		for (int i = 0; i < 3; i++)
		{
			fighters[1].Modulate = Main.colorYellow;
			for (float j = 0; j < 10; j += Main.deltaTime)
			{
				data[1].hyperArmor = 10;
				yield return null;
			}
		}
		fighters[1].anim.Play();
		CameraController.Shake(15, 2);
		Audio.PlaySound("snd_rudebuster_hit.wav");
		Node wave = BattleDR.NewBullet(shockWave, fighters[1].GlobalPosition + new Vector2(-30, 0), this);
		// The wave frees itself after 5 seconds through this one-shot timer.
		Timer timer = new Timer(){
			Autostart = true,
			WaitTime = 5,
			OneShot = true,
		};
		wave.AddChild(timer);
		timer.Timeout += wave.QueueFree;
		for (float i = 0; i < 15; i += Main.deltaTime)
			yield return null;
		fighters[1].anim.Pause();
		for (float i = 0; i < 45; i += Main.deltaTime)
			yield return null;
		fighters[1].anim.Play(anims[Animations.Idle]);
		yield return null;
		// After the shockwave the enemy retreats for 40 ticks on a 30% roll, otherwise for 20.
		if (Main.RandomRange(0, 100) < 30) aiTime = 40;
		else aiTime = 20;
	}
	IEnumerator ToastPunch()
	{
		fighters[1].Velocity = Vector2.Zero;
		Audio.PlaySound("motor_swing_down.wav");
		fighters[1].anim.Play(anims[Animations.Attack1]);
		// The uppercut follow-up needs round 2 or later, or enemy hp below 65. Its chance is 50%
		// in round 1 and 70% after.
		if ((round > 1 || data[1].hp < 65) && Main.RandomRange(0, 100) < (round == 1 ? enemyDist : 70))
		{
			for (float i = 0; i < 22; i += Main.deltaTime)
			{
				yield return null;
			}
			fighters[1].anim.Play(anims[Animations.Attack2]);
			Audio.PlaySound("motor_upper_2.wav", 1, 0.9f);
			yield return null;
		}
		// The move stays busy until the attack animation hands over to Idle.
		while ((StringName)fighters[1].anim.CurrentAnimation != anims[Animations.Idle])
		{
			yield return null;
		}
		if (Main.RandomRange(0, 100) < 30) aiTime = 60;
		else aiTime = 20;
	}
	void EnemyAI()
	{
		float dist = Mathf.Abs(fighters[1].GlobalPosition.X - fighters[0].GlobalPosition.X);
		data[1].block = false;
		// Round 2 forces a guard when a sphere has lived over 45 ticks or two are out. Round 3
		// lowers that limit to 30 and fires the shockwave from beyond 100 px on every third drawn
		// frame once aiTime is spent.
		switch (round)
		{
			case 1:
				if (!EnemyBase(dist) && dist < enemyDist) data[1].move = Coroutine.Start(ToastPunch(), this);
				break;
			case 2:
				if (projTime > 45 || proj.Count >= 2) blockTime = 10;
				if (!EnemyBase(dist) && dist < enemyDist) data[1].move = Coroutine.Start(ToastPunch(), this);
				break;
			case 3:
				if (projTime > 30 || proj.Count >= 2) blockTime = 10;
				if (dist > 100 && Engine.GetFramesDrawn() % 3 == 0 && aiTime <= 0) data[1].move = Coroutine.Start(ToastProj(), this);
				else
				{
					if (!EnemyBase(dist) && dist < enemyDist) data[1].move = Coroutine.Start(ToastPunch(), this);
				}
				break;
		}
	}
	/// <summary>
	/// Priority is guard, then retreat, then approach. A true return means the frame was used;
	/// false means the enemy is in range and free to punch.
	/// </summary>
	bool EnemyBase(float dist)
	{
		// A chain of more than two landed player hits makes the enemy guard for 80 ticks.
		if (combo > 2) blockTime = 80;
		// The guard is skipped while hyper armour lasts, so an armoured enemy keeps attacking.
		if (blockTime > 0 && data[1].hyperArmor <= 0)
		{
			fighters[1].Velocity = Vector2.Zero;
			fighters[1].anim.Play(anims[Animations.Block]);
			data[1].block = true;
			return true;
		}
		if (aiTime > 0)
		{
			// Positive speed moves right, which is away from the player.
			Move(fighters[1], Animations.Walk, 0.8f);
			return true;
		}
		if (dist > enemyDist)
		{
			Move(fighters[1], Animations.Walk, -1);
			// On every third drawn frame a small random roll can start a retreat of 30 to 60
			// ticks.
			if (Engine.GetFramesDrawn() % 3 == 0 && Main.RandomRange(0, 100) <= 2) aiTime = Main.RandomRange(30, 60);
			return true;
		}
		return false;
	}
	void Cooldowns()
	{
		if (blockTime > 0) blockTime -= Main.deltaTime;
		if (aiTime > 0) aiTime -= Main.deltaTime;
		// combo resets only after 60 ticks with no new landed hit.
		if (comboTime > 0) comboTime -= Main.deltaTime;
		else combo = 0;
		if (proj.Count > 0) projTime += Main.deltaTime;
		else projTime = 0;
		for (int i = 0; i < 2; i++)
		{
			if (data[i] != null)
			{
				if (data[i].blockHold > 0 && (StringName)data[i].entity.anim.CurrentAnimation != anims[Animations.Block]) data[i].blockHold -= Main.deltaTime * 0.05f;
				else data[i].blockHold = 0;
				if (data[i].stun > 0) data[i].stun -= Main.deltaTime;
				if (data[i].knockback > 0) data[i].knockback -= Main.deltaTime;
				if (data[i].hyperArmor > 0)
				{
					data[i].armorTime += Main.deltaTime;
					// The decay speeds up the longer the armour lasts. The multiplier is max(1,
					// 0.5*floor(armorTime/30)), which gives 1 up to armorTime 89, 1.5 at 90 and 2
					// at 120.
					data[i].hyperArmor -= Main.deltaTime * Mathf.Max(1, 0.5f * Mathf.Floor(data[i].armorTime / 30));
				}
				// Buildup drains twice as fast while armoured.
				if (data[i].armorBuildup > 0) data[i].armorBuildup -= Main.deltaTime * (data[i].hyperArmor > 0 ? 2 : 1);
			}
		}
		// The loop runs backward so that RemoveAt never skips an entry.
		for (int i = buffers.Count - 1; i >= 0; i--)
		{
			if (buffers[i].time <= 0) buffers.RemoveAt(i);
			else buffers[i].time -= Main.deltaTime;
		}
	}
	/// <summary>
	/// A first press plays Attack1 and opens a combo. Pressing Confirm again after the 18-tick
	/// lock, while Attack1 still plays, restarts this routine, which then sees Attack1 current and
	/// plays Attack2 with no further combo.
	/// </summary>
	IEnumerator Attack()
	{
		fighters[0].Velocity = Vector2.Zero;
		bool cancombo = false;
		if ((StringName)fighters[0].anim.CurrentAnimation != anims[Animations.Attack1])
		{
			Audio.PlaySound("motor_swing_down.wav");
			fighters[0].anim.Play(anims[Animations.Attack1]);
			cancombo = true;
		}
		else
		{
			Audio.PlaySound("motor_upper_2.wav");
			fighters[0].anim.Play(anims[Animations.Attack2]);
		}
		for (float i = 0; i < 18; i += Main.deltaTime) yield return null;
		while ((StringName)fighters[0].anim.CurrentAnimation != anims[Animations.Idle])
		{
			if (cancombo && Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
			{
				// The new routine replaces data[0].move, so the player stays locked.
				data[0].move = Coroutine.Start(Attack(), this);
				yield break;
			}
			yield return null;
		}
	}
	/// <summary>
	/// The heal lands 70 ticks after the cast, capped at 100 hp. healing only counts as done once
	/// the bell particle is gone, which blocks a recast.
	/// </summary>
	IEnumerator HealBell()
	{
		kanako.anim.Play(anims[Animations.Heal]);
		Audio.PlaySound("snd_spellcast_ch1.wav");
		var bell = Main.Particle("HealBell", new Vector2(0, -50), 1, fighters[0], true);
		for (float i = 0; i < 70; i += Main.deltaTime) yield return null;
		Audio.PlaySound("snd_power.wav");
		data[0].hp = Mathf.Min(data[0].hp + kanakoHeal, 100);
		BattleDR.ShowFloatingText(kanakoHeal.ToString(), fighters[0].GlobalPosition, Main.colorGreen);
		fighters[0].Modulate = Main.colorGreen;
		while (IsInstanceValid(bell)) yield return null;
	}
	void Move(Entity entity, Animations anim, float spd = 1)
	{
		entity.Velocity = Vector2.Right * spd * entity.baseSpeed;
		entity.anim.Play(anims[anim]);
	}
	IEnumerator Hadouken()
	{
		Audio.PlaySound("snd_shotmid.wav");
		fighters[0].Velocity = Vector2.Zero;
		fighters[0].anim.Play(anims[Animations.Hadouken]);
		// The sphere is parented to this node when isMemory is set, otherwise to the current room.
		MoveAhead sphere = (MoveAhead)BattleDR.NewBullet(axisSphere, fighters[0].GlobalPosition + new Vector2(26, -23), isMemory ? this : (Node2D)Room.current);
		sphere.speed = Vector2.Right * 1.3f;
		var area = sphere.GetChild<Area2D>(0);
		area.CollisionLayer = 8;
		// The payload is 8 damage and 35 knockback ticks.
		area.SetMeta(hitbox, new int[] { 8, kanakoHeal });
		proj.Add(sphere);
		Timer timer = new Timer(){
			WaitTime = 6,
			Autostart = true,
			OneShot = true,
		};
		sphere.AddChild(timer);
		// If the sphere never hits, it leaves proj and is freed after 6 seconds; a hit is handled
		// in EnemyHit.
		timer.Timeout += () => proj.Remove(sphere);
		timer.Timeout += sphere.QueueFree;
		// The player is locked for 30 ticks after firing.
		for (float i = 0; i < 30; i += Main.deltaTime)
			yield return null;
	}
	List<Buffer> buffers = new();
	/// <summary>
	/// key is an index into Main.keys, and time counts down in Cooldowns until the entry is
	/// dropped.
	/// </summary>
	public class Buffer
	{
		public int key;
		public float time;
	}
	/// <summary>
	/// Runs only while the player is free. Every fresh press is buffered for 20 ticks. Two key-2
	/// presses dash, and the sequence 1, 3, 4 throws a hadouken. Held keys then move, block or
	/// idle.
	/// </summary>
	void Inputs()
	{
		for (int i = 0; i < Main.keys.Length; i++)
		{
			if (Input.IsActionJustPressed(Main.keys[i])) buffers.Add(new Buffer { key = i, time = 20 });
		}
		if (buffers.Count >= 2)
		{
			if (buffers[^1].key == 2 && buffers[^2].key == 2)
			{
				data[0].move = Coroutine.Start(Dash(), this);
				return;
			}
		}
		if (buffers.Count >= 3)
		{
			if (buffers[^1].key == 4 && buffers[^2].key == 3 && buffers[^3].key == 1)
			{
				if (tp >= hadoukenCost)
				{
					tp -= hadoukenCost;
					data[0].move = Coroutine.Start(Hadouken(), this);
					return;
				}
				else buffers.Clear();
			}
		}
		if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
		{
			data[0].move = Coroutine.Start(Attack(), this);
			return;
		}
		else if (Input.IsActionJustPressed(Main.keys[6]))
		{
			if (healing == null || healing.done)
			{
				if (tp >= kanakoCost)
				{
					healing = Coroutine.Start(HealBell(), this);
					tp -= kanakoCost;
				}
			}
		}
		data[0].block = false;
		if (Input.IsActionPressed(Main.keys[2]))
		{
			fighters[0].Velocity = Vector2.Left * fighters[0].baseSpeed;
			fighters[0].anim.Play(anims[Animations.BackWalk]);
		}
		else if (Input.IsActionPressed(Main.keys[3]))
		{
			fighters[0].Velocity = Vector2.Right * fighters[0].baseSpeed;
			fighters[0].anim.Play(anims[Animations.Walk]);
		}
		else if (Input.IsActionPressed(Main.keys[5]) || Input.IsActionPressed(Main.keys[1]))
		{
			fighters[0].anim.Play(anims[Animations.Block]);
			fighters[0].Velocity = Vector2.Zero;
			data[0].block = true;
		}
		else
		{
			fighters[0].anim.Play(anims[Animations.Idle]);
			fighters[0].Velocity = Vector2.Zero;
		}
	}
	/// <summary>
	/// The dash moves left at triple speed for 20 ticks under a glow tint.
	/// </summary>
	IEnumerator Dash()
	{
		Audio.PlaySound("leaf_dodge.wav");
		fighters[0].Modulate = Main.colorGlow;
		fighters[0].Velocity = Vector2.Left * fighters[0].baseSpeed * 3;
		fighters[0].anim.Play(anims[Animations.BackWalk]);
		for (float i = 0; i < 20; i += Main.deltaTime) yield return null;
	}
	/// <summary>
	/// Passing false keeps the previous startPos values.
	/// </summary>
	public void Start(bool setPos = true)
	{
		ProcessMode = ProcessModeEnum.Inherit;
		active = true;
		tp = 0;
		round = 1;
		if (setPos)
		{
			for (int i = 0; i < fighters.Length; i++)
			{
				fighters[i].startPos = fighters[i].GlobalPosition;
			}
		}
		busy = Coroutine.Start(IntroStuff(true), null);
	}
	/// <summary>
	/// With start set, the fighter data is rebuilt. Otherwise the player's hp and TP carry into the
	/// new round.
	/// </summary>
	IEnumerator IntroStuff(bool start = false)
	{
		if (start)
		{
			data = new FigherData[] {
				new(){entity = fighters[0]},
				new(){entity = fighters[1]},
			};
		}
		for (int j = 0; j < 2; j++) fighters[j].anim.Play(anims[Animations.Idle]);
		roundAnim.Play("Round" + round);
		var sound = Audio.PlaySound("snd_boxing_round" + round + "_bc.wav");
		yield return null;
		// Fighters ease back to their start positions, and enemy hp refills by 1 per frame until
		// both the round call has finished and hp is 100.
		while ((IsInstanceValid(sound) && sound.Playing) || data[1].hp < 100)
		{
			for (int i = 0; i < 2; i++)
			{
				fighters[i].GlobalPosition = fighters[i].GlobalPosition.Lerp(fighters[i].startPos, Main.deltaTime * 0.1f);
			}
			if (data[1].hp < 100) data[1].hp++;
			yield return null;
		}
		data[1].hp = 100;
		roundAnim.Play("Fight");
		sound = Audio.PlaySound("snd_boxing_fight_bc.wav");
		yield return null;
		while (sound.Playing) yield return null;
		for (int i = 0; i < 2; i++)
		{
			Audio.PlaySound("snd_bell_ch1.wav");
			for (float j = 0; j < 15; j += Main.deltaTime) yield return null;
		}
		Audio.ChangeMusic(music, 0.5f);
		help.Visible = true;
		// In round 1 the help text shows the heal cost and turns each '@' into a line break.
		if (round == 1) help.Text = TextSystem.SetButtonString(Texts.common[121].Replace("[VALUE]", kanakoCost.ToString()).Replace("@", "\n"));
	}
	void PlayerHit(Node other)
	{
		if (other.HasMeta(hitbox))
			Damage(0, other.GetMeta(hitbox).AsInt32Array(), false);
	}
	void EnemyHit(Node other)
	{
		if (other.HasMeta(hitbox))
		{
			bool projType = false;
			// A sphere is removed from proj and freed here, so it cannot hit twice, and it is
			// flagged so it earns no TP or combo.
			if (other.GetParent() is MoveAhead ma)
			{
				proj.Remove(ma);
				ma.QueueFree();
				projType = true;
			}
			Damage(1, other.GetMeta(hitbox).AsInt32Array(), projType);
		}
	}
	/// <summary>
	/// hit is the hitbox payload: damage, then knockback ticks. A block takes a fifth of the damage
	/// and block-stun instead of knockback; hyper armor takes the damage without being interrupted.
	/// Melee hits on the opponent charge TP and the combo count, projectiles do neither.
	/// </summary>
	void Damage(int id, int[] hit, bool projectile)
	{
		// Hits that land during a round call or after a knockout are ignored.
		if (!active || busy?.done == false) return;
		// With a payload of {10, 20}, a blocked hit costs 2 hp and 10 stun ticks, while an
		// unblocked hit costs 10 hp and 20 knockback ticks.
		FigherData fighter = data[id];
		if (fighter.block)
		{
			fighter.hp -= hit[0] / 5f;
			fighter.stun = hit[1] / 2f;
			Audio.PlaySound("snd_damage.wav", 1, 0.6f);
		}
		else
		{
			fighter.hp -= hit[0];
			// Unblocked damage adds to the buildup even while armoured.
			fighter.armorBuildup += hit[0];
			fighters[id].Modulate = Main.colorRed;
			Audio.PlaySound("snd_damage.wav");
			if (fighter.hyperArmor <= 0)
			{
				// Stopping the move interrupts any attack in progress.
				Coroutine.Stop(fighter.move);
				fighter.knockback = hit[1];
				fighters[id].anim.Play(anims[Animations.Hurt]);
				// Too much damage in a short time grants hyper armor, so no combo goes on forever.
				if (fighter.armorBuildup >= armorLimit)
				{
					// The armour starts at 40 ticks, and armorTime restarts its decay ramp from
					// zero.
					fighter.hyperArmor = armorLimit;
					fighter.armorTime = 0;
				}
			}
		}
		if (id == 1 && !projectile)
		{
			// TP grows by the damage dealt; for example, tp 95 plus a 10-damage hit gives 100.
			tp = Mathf.Min(tp + hit[0], 100);
			combo++;
			comboTime = 60;
		}
		// Setting busy here makes the guard at the top drop every later hit until the sequence
		// ends.
		if (fighter.hp <= 0) busy = Coroutine.Start(KnockOut(id));
	}
	private const int armorLimit = 40;
	/// <summary>
	/// The opponent down before round 3 starts the next round; otherwise the game ends, lost when
	/// the player was the one knocked out.
	/// </summary>
	IEnumerator KnockOut(int id)
	{
		StopRoutines();
		for (int i = 0; i < 2; i++) fighters[i].Velocity = Vector2.Zero;
		fighters[id].anim.Play(anims[Animations.Hurt]);
		CameraController.Shake(15, 2);
		Audio.PlaySound("snd_bell_ch1.wav");
		// Each round won leaves the opponent smoking a little more; Reset puts these out.
		if (id == 1) ((CpuParticles2D)fighters[1].extras[round]).Emitting = true;
		for (float i = 0; i < 60; i += Main.deltaTime) yield return null;
		// After 60 ticks, an enemy knockout in rounds 1 or 2 replays the intro for the next round.
		if (id == 1 && round < 3)
		{
			round++;
			yield return IntroStuff();
			yield break;
		}
		// An enemy knockout in round 3 ends the game with lost false.
		lost = id == 0;
		yield return Reset();
		// active drops only after Reset, and OnEnd fires last.
		active = false;
		EmitSignal(SignalName.OnEnd);
	}
	void StopRoutines()
	{
		Coroutine.Stop(healing);
		for (int i = 0; i < 2; i++)
		{
			Coroutine.Stop(data[i].move);
		}
	}
	/// <summary>
	/// Waits 30 ticks, puts out the three smoke emitters, stops all routines, and restores
	/// positions. It then rebuilds the fighter data with round 1 and TP 0, and waits 30 ticks more.
	/// </summary>
	IEnumerator Reset()
	{
		for (float i = 0; i < 30; i += Main.deltaTime) yield return null;
		for (int i = 0; i < 3; i++) ((CpuParticles2D)fighters[1].extras[i + 1]).Emitting = false;
		StopRoutines();
		for (int i = 0; i < 2; i++)
		{
			fighters[i].GlobalPosition = fighters[i].startPos;
			fighters[i].anim.Play(anims[Animations.Idle]);
		}
		data = new FigherData[] {
				new(){entity = fighters[0]},
				new(){entity = fighters[1]},
			};
		round = 1;
		tp = 0;
		Party.UpdateAnim();
		for (float i = 0; i < 30; i += Main.deltaTime) yield return null;
	}
	#region Signals
	[Signal]
	public delegate void OnEndEventHandler();
	#endregion
}
