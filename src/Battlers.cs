/*
 * Holds one battler's stats, its exported behaviour settings and its battle state in a single
 * Godot resource. The methods read these fields to decide whether the battler can act, be spared
 * or use its special, to count equipped items, and to apply stat bonuses and healing. Heal hands
 * the work to BattleDR whenever a battle is current and edits HP directly otherwise. SetAnim,
 * Hurt, GetCenter, UpdateHeat and DoBlurb all work through the linked Entity, so entity must be
 * assigned before any of them is called.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections;
using System.Linq;

[GlobalClass]
public partial class Battlers : Resource, BattleStats
{
	public string name;

	[Export] public Entity.IDs overrideEntity = Entity.IDs.None;

	[Export] public int HP { get; set; } = 100;
	[Export] public int MAXHP { get; set; } = 100;
	[Export] public int ATK { get; set; } = 25;
	[Export] public int DEF { get; set; } = 10;
	[Export] public Array<int> partyAction = new() { (int)Party.IDs.Clover };

	[Export] public Array<Acts.IDs> acts;
	[Export] public Dictionary<Party.IDs, Acts.IDs> partySpecificAct = new();

	[Export] public Vector2 center = new(0, -16);
	[Export] public Vector2 positionOffset;
	[Export] public Vector2 defaultBubbleSize;
	[Export] public Vector2 cageSize = Vector2.One;
	[Export] public Vector2 cageOffset;

	[Export] public Acts.IDs callEventOnDefeat = Acts.IDs.None;
	[Export] public Acts.IDs callOnFullMercy = Acts.IDs.None;
	[Export] public Acts.IDs callOnSpared = Acts.IDs.None;
	[Export] public Acts.IDs callEventOnExecution = Acts.IDs.None;
	[Export] public Acts.IDs callOnApprehend = Acts.IDs.None;
	[Export] public bool isOutlaw;

	[Export] public bool noMercy;
	[Export] public bool spareMax;
	[Export] public bool dontFlee;
	[Export] public bool dontCount;
	[Export] public bool dontAddToApprehend;
	[Export] public bool noFreeSpare;
	[Export] public float resistArrest = -1;

	[Export] public int hasSpecial = -1;

	[Export] public BulletConds[] bulletBoards;
	public float bulletSpeedMod = 1;

	[Export] public string diagSound;

	[Export] public int[] blurbOrder;
	[Export] public int[] randomBlurbs;
	[Export] public Array<Array<Variant>> animOverrides;
	[Export] public Entity.Animations spareIdle = Entity.Animations.Happy;
	[Export] public Entity.Animations defaultIdle = Entity.Animations.BattleIdle;

	[Export] public int LV { get; set; }
	[Export] public int MONEY { get; set; }
	public int ATKBONUS { get; set; }
	public int HPBONUS { get; set; }
	public int DEFBONUS { get; set; }

	[Export] public BattleBlurbs[] blurbs;

	[ExportSubgroup("UT Stuff")]
	[Export] public int UTHP { get; set; } = 20;
	[Export] public int MAXUTHP { get; set; } = 20;
	public float UThpBarTime = -100;

	//UT Stuff used for the HP
	[Export] public Vector2 UTHPBAR_Offset;
	public Node2D UTHPBar;
	public Control UTHPBarBar;

	public System.Collections.Generic.HashSet<StringName> internalFlags = new();

	/// <summary>
	/// GetAtk and GetDef read only index 1 of these arrays, and a null array adds nothing.
	/// </summary>
	public int[] atkMod, defMod;
	/// <summary>
	/// Holds three slots, all starting at -1. HasEquip always checks exactly three slots, while the
	/// Has* helpers below check EQUIP.Length slots.
	/// </summary>
	public int[] EQUIP { get; set; } = new int[] { -1, -1, -1 };

	public Coroutine animRoutine;

	public Entity.IDs id;
	public bool acted, enemy, doMagicMenu, fleeing, skipAttack, lockAnim, actedOn, forceAttack;

	public StringName splitPart;
	public int[] selectedAction;
	public SaveFile.Flags partyFlag;
	/// <summary>
	/// blurbOverride, attackOverride and lastBlurb start at -1; every other field on this line
	/// starts at 0.
	/// </summary>
	public int spare, internalID, posID, actFrame, blurbOverride = -1, title, MAGIC, hpLastTurn, blurbCount, attackOverride = -1, lastBlurb = -1;
	public float shaking;
	public Vector2 atkPartOffset, startPos;

	public System.Collections.Generic.List<Acts.IDs> latestAct = new();

	public StringName hitPart = "KanakoHit";

	//for on battle
	public Texture2D weaponIcon;
	public PartyHUD hud;
	public Battlers actTarget;
	public Sprite2D utSprite;
	public AnimationPlayer anim;
	public IEnumerator nextTurn;

	public Entity entity, oEntity;
	static readonly StringName specialString = "Special";

	/// <summary>
	/// Values of selectedAction[0], the BattleDR.Selected command a member chose.
	/// </summary>
	public static class ActionType
	{
		public const int Attack = (int)BattleDR.Selected.Attack, Guard = (int)BattleDR.Selected.Defend;
	}

	public bool CanAct()
	{
		// A knocked-out battler, or one that has already acted this turn, cannot act.
		return HP > 0 && !acted;
	}

	public float HPPercent() { return (float)HP / (float)MAXHP; }

	public Vector2 GetCenter()
	{
		// Points straight up by half the sprite's region height, because Vector2.Up is (0, -1). A
		// region 32 high gives (0, -16).
		return entity.sprite.RegionRect.Size.Y / 2 * Vector2.Up;
	}

	public int HasEquip(params Items.IDs[] equip)
	{
		// Counts one match for each slot and listed ID pair, so passing the same ID twice counts
		// it twice. For example, slots {5, 5, -1} searched for 5 give 2.
		int count = 0;
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < equip.Length; j++)
			{
				if (EQUIP[i] == (int)equip[j]) { count++; }
			}
		}
		return count;
	}

	public float GetProgress()
	{
		// Takes the larger of the HP lost fraction and the mercy fraction. With HP 60/100 and
		// spare 30, that is max(0.4, 0.3) = 0.4.
		return Mathf.Max(1 - HPPercent(), spare / 100f);
	}

	public int GetAtk() => ATK + (atkMod != null ? atkMod[1] : 0);
	public int GetDef() => DEF + (defMod != null ? defMod[1] : 0);

	public bool CanSpare()
	{
		// noMercy blocks sparing even at full mercy. HP 19/100 gives 0.19, which is below 0.2, so
		// that battler can be spared unless spareMax is set.
		if (noMercy) { return false; }
		//100% mercy bar fills
		//also if this enemy isnt max-spare flagged, they will auto spare at 20% HP
		return spare >= 100 || ((!spareMax && HPPercent() < 0.2f));
	}

	public bool CanSpecial()
	{
		if (hasSpecial <= -1) { return false; } //not special
		else if (spare >= 80 || HPPercent() <= 0.2f) //80% mercy or <= 20%
		{
			// The special is usable only once, while the "Special" flag is absent. A null set
			// makes the comparison null == false, so the method returns false.
			return internalFlags?.Contains(specialString) == false; //and we havent already done it, auto use
		}
		return false;
	}

	/// <summary>
	/// Amounts of zero or less are ignored. The hp bonus also raises current HP but leaves MAXHP
	/// unchanged.
	/// </summary>
	public void AddBonus(bool increaseLV = false, int atk = 5, int hp = 10, int def = 5)
	{
		if (atk > 0) { ATKBONUS += atk; }
		if (hp > 0)
		{
			HPBONUS += hp;
			HP += hp;
		}
		if (def > 0) { DEFBONUS += def; }
		if (increaseLV) { LV++; }
	}

	public void Heal(int amt = -1, bool playSound = true)
	{
		if (BattleDR.current != null)
		{
			// In battle the coroutine handles the heal entirely, so playSound and the fallback
			// below are not used here.
			Coroutine.Start(BattleDR.Heal(this, amt));

			return;
		}
		// An amt of -1 restores full HP; any other amount is clamped to the range 0 to MAXHP.
		if (amt == -1) { HP = MAXHP; }
		else { HP = Mathf.Clamp(HP + amt, 0, MAXHP); }
		if (playSound) { Audio.PlaySound("snd_power.wav"); }
	}

	public void SetAnim()
	{
		// Uses the enum member's name as the animation name and plays "Idle" if the player has no
		// animation of that name.
		StringName anim = defaultIdle.ToString();
		if (entity.anim.HasAnimation(anim))
		{
			entity.currentAnim = defaultIdle;
			entity.UpdateAnim();
		}
		else
		{
			entity.anim.Play("Idle");
		}
	}

	/// <summary>
	/// The hit reaction for damage already dealt by DoDamage: the hurt pose, then back to idle. A
	/// miss (0) or a knockout leaves the pose to the flee or kill routine.
	/// </summary>
	public void Hurt(int amt)
	{
		if (amt <= 0 || HP <= 0) return;
		entity.currentAnim = Entity.Animations.Hurt;
		// Stops any pending delayed return first, so an earlier timer cannot end this hurt pose
		// early.
		Coroutine.Stop(animRoutine, false);
		animRoutine = Coroutine.Start(entity.DelayedAnim(30f, defaultIdle));
	}

	public void Delete()
	{
		entity?.QueueFree();
		Dispose();
	}
	public void UpdateHeat()
	{
		// Reads the heat meta as a 0–100 value and tints at most 80% toward red. For example, heat
		// 50 gives a lerp weight of 0.4.
		entity.sprite.Modulate = Main.colorWhite.Lerp(Main.colorRed, Mathf.Lerp(0f, 0.8f, GetMeta(BattleDR.hotGimmick).As<float>() / 100f));
	}
	public void SetTitle()
	{
		// LV 0 is raised to 1 before the title is chosen.
		if (LV == 0) { LV = 1; }
		switch (id)
		{
			case Entity.IDs.Clover:
				// The checks run in order and the first true one sets the title; a trash count
				// over 10 takes priority over every flag.
				if (SaveFile.current.trash.Count > 10) { title = 11; }
				else if (SaveFile.HasFlag(SaveFile.Flags.WeirdStart)) { title = 5; }
				else if (SaveFile.HasFlag(SaveFile.Flags.AteMoss)) { title = 4; }
				else if (SaveFile.HasFlag(SaveFile.Flags.WardenExposited)) { title = 3; }
				else { title = 0; }
				break;
			case Entity.IDs.Kanako:
				if (HasEquip(new[] { Items.IDs.FluffyBand }) > 0) { title = 9; }
				else if (SaveFile.HasFlag(SaveFile.Flags.WeirdStart)) { title = 6; }
				else if (SaveFile.HasFlag(SaveFile.Flags.WardenExposited)) { title = 7; }
				else { title = 1; }
				break;
			case Entity.IDs.Axis:
				if (SaveFile.HasFlag(SaveFile.Flags.SpireLockdownEnd)) { title = 10; }
				else if (SaveFile.HasFlag(SaveFile.Flags.AxisTrashEvent)) { title = 8; }
				else { title = 2; }
				break;
			// IDs not listed in this switch keep their existing title.
			case Entity.IDs.Melody: title = 0; break;
			case Entity.IDs.June: title = 1; break;
			case Entity.IDs.Gizmo: title = 1; break;
		}
	}

	public BattleBlurb DoBlurb(int index)
	{
		BattleBlurb blurb;
		// Needs a running BattleDR. The blurb is added to it before its source and text are set.
		BattleDR.current.AddChild(blurb = BattleDR.blurbPrefab.Instantiate<BattleBlurb>());
		blurb.caller = this;
		blurb.source = blurbs[index];
		blurb.SetText(index);
		// Without a blurbPos node, the blurb keeps the position it was instantiated with.
		if (entity.blurbPos != null) { blurb.GlobalPosition = entity.blurbPos.GlobalPosition; }
		return blurb;
	}

	public bool HasElecDef()
	{
		// This and the three helpers below scan every slot and return true at the first slot
		// holding their item.
		for (int i = 0; i < EQUIP.Length; i++)
		{
			if (EQUIP[i] == (int)Items.IDs.eleccAmplifier) { return true; }
		}
		return false;
	}

	public bool HasDarkAttack()
	{
		for (int i = 0; i < EQUIP.Length; i++)
		{
			if (EQUIP[i] == (int)Items.IDs.DarkincenseIncense) { return true; }
		}
		return false;
	}

	public bool HasEndure()
	{
		for (int i = 0; i < EQUIP.Length; i++)
		{
			if (EQUIP[i] == (int)Items.IDs.Endure) { return true; }
		}
		return false;
	}

	public bool HasPierce()
	{
		for (int i = 0; i < EQUIP.Length; i++)
		{
			if (EQUIP[i] == (int)Items.IDs.Pierce) { return true; }
		}
		return false;
	}
}
