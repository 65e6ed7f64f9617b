/*
 * Defines the base node for characters in rooms and battles: a CharacterBody2D that picks
 * animation tracks from a direction, an animation enum and a modifier, walks queued routes,
 * shakes, tints its sprite through shader parameters and draws afterimage trails and a directional
 * shadow. Each frame, _Process advances any auto-move and the shake, then defers LateUpdate, which
 * reruns UpdateAnim and refreshes the shadow and trail. _PhysicsProcess applies the Velocity that
 * auto-move set. Setup happens once in _EnterTree, which finds the components and defers
 * LateStart. The coroutine methods step their timers by Main.deltaTime.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Array = Godot.Collections.Array;

public partial class Entity : CharacterBody2D {
	[Signal] public delegate void AnimSignalEventHandler();

	/// <summary>
	/// Create uses each value's name as the scene file name it loads from the characters folder.
	/// Any and None are negative, so the real IDs count up from Clover at 0.
	/// </summary>
	public enum IDs {
		Any = -2,
		None = -1,
		Clover,
		Kanako,
		Martlet,
		Ceroba,
		Chujin,
		Starlo,
		Ed,
		Mooch,
		Moray,
		Ace,
		Dina,
		Mo,
		Axis,
		June,
		Melody,
		Dalv,
		TestEnemy,
		Penceller,
		Eraserhead,
		Bearing,
		Pennilton,
		BellBoss,
		Necklace,
		Mopper,
		Warden,
		BackpackDarkner,
		KeychainDarkner,
		JacketDarkner,
		MP3Darkner,
		PenGuy,
		UNUSED,
		FoxBoss,
		CarDarkner,
		BBallDarkner,
		ThumbtackDarkner,
		CoinDarkner,
		Decibat,
		Virgil,
		Kangaroo,
		Cat,
		Pyramid,
		Mirror,
		Scroll,
		Fly,
		PencilLizard,
		AntKid,
		TinfoilLizard,
		HorseGirl,
		DeerGirl,
		TravellerM,
		TravellerF,
		RichGuy,
		RichWoman,
		Aunt,
		Snake,
		Cactus,
		TechGuy,
		Golem,
		StarloBrother,
		StarloDad,
		StarloMom,
		GreenBear,
		RadDude,
		Dunebud,
		Horse,
		PyramidBug,
		Doctor,
		BlueTriangle,
		TallAntlerGirl,
		BlueFire,
		CursorMan,
		IceCreamGuy,
		DemonGuy,
		Squid,
		Bunny,
		KidR,
		KidB,
		KidG,
		MuscleGuy,
		SadGirl,
		SittingGuy,
		MagmaBug,
		CloakAntlerGirl,
		CactusGirl,
		FortuneTeller,
		EyeballGuy,
		MailWhale,
		Gizmo,
		Mocha,
		Britz,
		Violetta,
		Rosa,
		Pedla,
		Conner,
		Gearzerd,
		Toaster,
		Capacitor,
		Stapler,
		BigAxis,
		Wrench,
		RedLetter,
		Batter,
		BunBun,
		Drill,
		Toaster2,
		LegoGreen,
		LegoPink,
		LegoBlue,
		LegoOrange,
		LegoBull,
		KanakoPC,
		RangerRed,
		RangerGreen,
		RangerBlue,
		CameraMan,
		Ruler,
		BlueFireGuy,
		MinerGF,
		SmokerMiner,
		HatMinerGuy,
		GemMinerGuy,
		HappyMinerGirl,
		TeaBull,
		MorayDad,
		MorayMom,
		SittingBunnyGuy,
		ElevatorMinerGuy,
		NervousGirl,
		Blackjack,
		CaseMimic,
		Polygon,
		Snipper,
		Sock,
		Thormas,
		CoolPenceller,
		DarkRoot,
		DarkSlug,
		Rocky,
		DarkBlob,
		BearingGeneral,
		WardenHelper,
		Honvich1,
		Honvich2,
		ThormasOld,
		DarkTree,
		PencellerRider,
		Marker,
		WrenchBlacksmith,
		LegoDeer,
		RadioKid,
		GrandpaClock,
		MsSyrup,
		CoffeeGuy,
		HeaterGuy,
		Guardener,
		AlarmClockGuy,
		FanGuy,
		WashMan,
		LampGirl,
		Pinstripe,
		DarkWorm,
		Clippy,
		DarkSentinel,
		CoffeeMinion,
		HammerGuy,
		AirSprayGuy,
		NineTails,
		SpookyBossLW,
		SpookyBossLWL,
		SpookyBossLWR,
		PinkPenceller,
		TVMan,
		KanakoOC,
		Sock2,
		WalkBot,
		Bero,
		Shackle, Swatter, ProjecTV, FrogKnight, Hacker, Stamper,
		Holdout, Hatkid, CardCastle, LuckyRabbit, Distasteful, FoxJockey,
		FoxRacer, FoxBear, CoveredLegoDeer, Kimiko, LemonMaker, Math,
		TeaTime, CrowfakerMask, Honvich, Luncher, LoudHonvicharov, QuietHonvicharov,
		Mimic, Soapmobile
	}
	public enum AlignDir {
		Auto,
		Horizontal,
		Vertical
	}
	/// <summary>
	/// Route state for an automatic walk. DoAutoMove heads for pos[current] each frame and advances
	/// current when it arrives. failsafe adds up Main.deltaTime while heading for one point; once
	/// it reaches maxFailsafe, that point counts as reached even if the body is blocked.
	/// </summary>
	public class AutoMove {
		public Vector2[] pos;
		public int current;
		public float speed = 1;
		public bool doFacing = true;
		public bool doFailsafe = true;
		public float failsafe;

		public const float maxFailsafe = 300;
		/// <summary>
		/// When set, arriving does not snap the body onto the point, so it can stop up to 1.5
		/// pixels away from it.
		/// </summary>
		public bool dontTP;
		public Animations moving = Animations.Walk;
		public Animations stop;
		/// <summary>
		/// Facing applied after the last point, with a forced animation update; None keeps whatever
		/// facing the walk left.
		/// </summary>
		public Direction dirAtEnd = Direction.None;
	}
	/// <summary>
	/// Override and None are negative, so UpdateAnim leaves the animation player alone for them.
	/// </summary>
	public enum Animations {
		Override = -2,
		None,
		Idle,
		Walk,
		Run,
		Jumped,
		ReadyJump,
		JumpIn,
		Fallen,
		BattleStart,
		Hurt,
		BattleIdle,
		Sweep,
		BattleEnd,
		AttackReady,
		SkillReady,
		SkillDo,
		ActReady,
		ActDo,
		ItemReady,
		ItemDo,
		Defend,
		KO,
		Slide,
		Sit,
		Attack,
		Back,
		HandRaise,
		Talk,
		Elec,
		Fainted,
		Sleep,
		Special,
		Hide,
		Show,
		Happy,
		Surprise,
		Snip,
		Hurt_2,
		Jump,
		Thinking,
		Upset,
		OWIdle,
		Sad,
		TramSit,
		Prison,
		ReadyFax,
		ShortArms
	}
	public enum AnimMods {
		None = 0,
		DW,
		Hat,
		Talk,
		DWTalk,
		Counter,
		Weird,
		Wind
	}
	/// <summary>
	/// Left and Right are aliases of East and West: East is the leftward side and West the
	/// rightward one, matching the directions and dirVectors tables.
	/// </summary>
	public enum Direction {
		South,
		North,
		East,
		West,
		Side,
		None = -1,
		Left = 2,
		Right = 3,
	}
	public enum Emoticons {
		Exclaim,
		Question,
		Dots
	}
	/// <summary>
	/// Only these animations get the animMod suffix added to their track names; all others ignore
	/// the modifier.
	/// </summary>
	public static readonly System.Collections.Generic.HashSet<Animations> modAnims = new() {
		Animations.Idle, Animations.Walk, Animations.Run, Animations.Hurt
	};
	[Export] public IDs id;
	[Export] public float baseSpeed = defaultSpeed;
	[Export] public bool asymmetrical;
	[Export] public bool singleDirection;
	[Export] public Direction direction;
	[Export] public bool doTrail;
	/// <summary>
	/// When set, UpdateAnim swallows its first call so the pose saved in the scene stays; it clears
	/// itself.
	/// </summary>
	[Export] public bool skipFirstAnim;
	[Export] public bool noShading;
	[Export] public AnimMods animMod;
	[Export] public Vector2 emoticonOffset = new Vector2(0, -40);
	[Export] private Godot.Collections.Array<Godot.Collections.Array<Variant>> texOverrides;
	/// <summary>
	/// Each entry is a pair of strings [from, to]. UpdateAnim swaps a track name equal to from for
	/// to, using the first match only.
	/// </summary>
	[Export] public Godot.Collections.Array<Godot.Collections.Array<Variant>> replaceAnim = new();
	[Export] public string talkOverride;
	[Export] public string idleOverride;
	[Export] public Animations currentAnim;
	/// <summary>
	/// Holds the last values UpdateAnim acted on. A non-immediate call plays something only when
	/// currentAnim, direction or animMod differs from these.
	/// </summary>
	public Animations oldAnim = Animations.None;
	[Export] private Vector2[] spriteSideOffset;
	[Export] public Node[] extras;
	[Export] public Vector2[] spawnPoints;

	[ExportSubgroup("Components")]
	[Export] public AnimationPlayer anim;
	[Export] public Sprite2D sprite;
	[Export] public CollisionShape2D collider;
	[Export] public Area2D trigger;
	[Export] public VisibleOnScreenNotifier2D visibleTrigger;

	[ExportSubgroup("Misc Stuff")]
	[Export] public Node2D soul;
	[Export] public Color outlineColor;
	[Export] public Node2D blurbPos;
	[Export] public Vector2 listOffset;

	public Node emoticonObj;
	public Vector2 startPos;
	public Battlers battleData;
	/// <summary>
	/// Shake timer, counted down in Main.deltaTime units while positive. -200 shakes with no end,
	/// -100 means at rest, and any value from 0 down to just above -50 tells _Process to recentre
	/// the sprite once.
	/// </summary>
	public float shake;
	public float shakeIntensity = defaultShakeIntensity;
	private const float defaultShakeIntensity = 5;
	public const float defaultSpeed = 64;
	/// <summary>
	/// Time since the entity started processing, in Main.deltaTime units; trails only start
	/// updating once it passes 1.
	/// </summary>
	public float liveTime;
	private Sprite2D[] trail;
	public Sprite2D internalShadow;
	private int currentTrail;
	/// <summary>
	/// Trail frame counter. A positive value counts down by one per LateUpdate, a value from 0 to
	/// -49 copies a ghost, and -100 parks the trail after it was hidden.
	/// </summary>
	private float trailCD;
	/// <summary>
	/// Marks the first _EnterTree; later tree entries only reset and replay the animation.
	/// </summary>
	private bool setUp;
	public string lastAnim;
	private const float trailDelay = 2;
	/// <summary>
	/// Active route, or null when not auto-moving; WaitAutoMove polls it for null.
	/// </summary>
	public AutoMove moving;
	/// <summary>
	/// Shadow point the internal shadow is pushed away from, refreshed every tenth frame.
	/// </summary>
	public Node2D nearestShadow;
	private Direction oldDirection;
	private AnimMods oldMod;
	/// <summary>
	/// The interactable the player last reached for; Player fills it on Confirm.
	/// </summary>
	public static Interacteable closestItem;
	/// <summary>
	/// The HP of the party member this entity stands for, so a tween on "hp" changes the roster.
	/// </summary>
	public int hp {
		get => Party.GetIDFromEntity(this) is var i and not Party.IDs.None ? Party.party[(int)i].HP : 0;
		set { if (Party.GetIDFromEntity(this) is var i and not Party.IDs.None) Party.party[(int)i].HP = value; }
	}

	public System.Collections.Generic.HashSet<SupportBulletBase> supportBehaviors = new System.Collections.Generic.HashSet<SupportBulletBase>();
	public override void _EnterTree() {
		// animStrings is static, so only the first entity to enter the tree fills it, caching one
		// StringName per enum value for UpdateAnim.
		if(animStrings == null) {
			animStrings = new();
			int count = Enum.GetNames(typeof(Animations)).Length;
			for(var i = 0; i < count; i++) {
				animStrings.Add((Animations)i, ((Animations)i).ToString());
			}
		}
		if (!setUp) {
			TryUpdateComponents();
			MotionMode = MotionModeEnum.Floating;
			// Entities with the Reflect meta get a water reflection, except the player's own
			// entity and followers.
			if(HasMeta(reflectionTag) && this != Player.entity && this is not Follower) {
				if(WaterReflection.instance != null) {
					WaterReflection.instance.AddNew(this);
				}
			}
			// Deferred because Create sets GlobalPosition after AddChild, and _EnterTree runs
			// during AddChild; LateStart then records the final position as startPos.
			CallDeferred(MethodName.LateStart);
			if(soul != null) {
				soul.Modulate = Main.colorClear;
				soul.Visible = true;
			}
			setUp = true;
		}
		else {
			// On re-entry, snap to the RESET track first and then force the current animation, so
			// the entity does not come back partway through an old one.
			anim?.Play(resetAnim);
			UpdateAnim(true);
		}
	}
	public virtual void LateStart() {
		startPos = GlobalPosition;
		if(Room.current.shadowPoints?.Length > 0 && !noShading) {
			// No shadow is made when the current battle ended as a battle memory.
			if(BattleDR.current == null || BattleDR.lastResult != BattleDR.EndState.BattleMemory) {
				CreateInternalShadow();
			} else {
				internalShadow = null;
			}
		} else {
			internalShadow = null;
		}
	}

	/// <summary>
	/// The shadow is a black child of the sprite. With ClipChildren set to AndDraw, it draws only
	/// over the sprite's own pixels, and UpdateShadow offsets it so it reads as shading. Once the
	/// shadow exists the sprite has a child, so FlipSprite flips with a negative scale; ResetScale
	/// runs when the shadow leaves the tree to undo that.
	/// </summary>
	public void CreateInternalShadow() {
		if(!IsInstanceValid(internalShadow)) {
			sprite.AddChild(internalShadow = new Sprite2D() {
				Modulate = Main.colorBlack,
				SelfModulate = Main.colorTransparent,
			});
			sprite.ClipChildren = CanvasItem.ClipChildrenMode.AndDraw;
			Room.current.destroyOnChange.Add(internalShadow);
			internalShadow.TreeExiting += ResetScale;
		}
	}
	public override void _Process(double delta) {
		DoAutoMove();
		if (sprite != null) {
			// Picks a random whole-pixel horizontal offset in [-shakeIntensity, shakeIntensity]. A
			// result of 0 becomes -1 or 1, so every shaking frame moves the sprite.
			if (shake > 0 || shake == -200) {
				int offset = Mathf.RoundToInt(Main.RandomRange(-shakeIntensity, shakeIntensity));
				if (offset == 0) {
					offset = GD.RandRange(0, 1) == 0 ? -1 : 1;
				}
				sprite.Position = Vector2.Right * offset;
				if (shake > 0) {
					shake -= Main.deltaTime;
				}
			}
			else if (shake is > -50 and not -200) {
				sprite.Position = Vector2.Zero;
				shake = -100;
			}

		}
		// LateUpdate is deferred until after this frame's processing, so it sees animation and
		// facing changes that other nodes made this frame.
		CallDeferred(MethodName.LateUpdate);
	}
	/// <summary>
	/// Plays the named track at once and shakes the sprite; passing a null sound plays nothing.
	/// </summary>
	public void ShakeAnimChange(string anim, float time = 10, float intensity = 1, string sound = "snd_wing_ch1.wav") {
		this.anim.Play(anim);
		Shake(time, intensity);
		if (sound != null) {
			Audio.PlaySound(sound);
		}
	}
	/// <summary>
	/// Only sets currentAnim; the non-immediate UpdateAnim in the next LateUpdate plays the change.
	/// </summary>
	public void ShakeAnimChange(Animations anim, float time = 10, float intensity = 1, string sound = "snd_wing_ch1.wav") {
		currentAnim = anim;
		Shake(time, intensity);
		if (sound != null) {
			Audio.PlaySound(sound);
		}
	}
	/// <summary>
	/// Plays the animation named by direction, currentAnim and animMod, e.g. "SouthIdleDW", falling
	/// back to names without the modifier or the direction. Without immediate it only plays when
	/// one of the three changed, so animations started by events stay until then; immediate
	/// restarts it from its first frame. None and Override leave the player alone.
	/// </summary>
	public void UpdateAnim(bool immediate = false) {
		if (anim == null || currentAnim < 0) { return; }
		if (!immediate && currentAnim == oldAnim && direction == oldDirection && animMod == oldMod) { return; }
		oldAnim = currentAnim;
		oldDirection = direction;
		oldMod = animMod;
		// The scene's own first pose is kept until something changes.
		if (skipFirstAnim) {
			skipFirstAnim = false;
			return;
		}
		// idleOverride can rename Idle for this entity; replaceAnim can then map the name again.
		string name = currentAnim == Animations.Idle && idleOverride?.Length > 0 ? idleOverride : animStrings[currentAnim];
		foreach (var pair in replaceAnim) {
			if ((string)pair[0] == name) {
				name = (string)pair[1];
				break;
			}
		}
		// Prefix rule: single-direction entities always use Side, and symmetric entities share
		// Side for East and West. Only asymmetrical entities have their own East and West tracks.
		string dir = direction switch {
			_ when singleDirection => sideAnimString,
			Direction.North or Direction.South => direction.ToString(),
			Direction.East => asymmetrical ? "East" : sideAnimString,
			Direction.West => asymmetrical ? "West" : sideAnimString,
			_ => sideAnimString
		};
		string mod = animMod != AnimMods.None && modAnims.Contains(currentAnim) ? animMod.ToString() : "";
		// Tries the most specific name first. Example: Walk facing East, not asymmetrical, animMod
		// DW gives SideWalkDW, SideWalk, WalkDW, Walk, and the first that exists is played. If
		// none exists, nothing changes.
		foreach (string a in new[] { dir + name + mod, dir + name, name + mod, name }) {
			if (anim.HasAnimation(a)) {
				if (immediate) {
					ForceAnim(a);
				} else {
					anim.Play(a);
				}
				break;
			}
		}
		// Side animations face right; East is the left side.
		if (flippable.Contains(currentAnim) && sprite != null) {
			FlipSprite(!asymmetrical && direction == Direction.East);
		}
	}
	public void Shake(float time = 0, float intensity = -1) {
		// A time of 0 or less becomes 5, and an intensity of 0 or less restores the default of 5,
		// so Shake() gives a short shake at default strength.
		if(time <= 0) { time = 5; }

		shake = time;
		if(intensity > 0) {
			shakeIntensity = intensity;
		} else {
			shakeIntensity = defaultShakeIntensity;
		}
	}
	public Node Emoticon(Emoticons type, bool sound = false) {
		// Spawns the particle named Emoticon plus the type name at emoticonOffset above the
		// entity, parented to it. Only Exclaim can play a sound.
		emoticonObj = Main.Particle("Emoticon" + type.ToString(), GlobalPosition + emoticonOffset, 0, this);
		if(sound && type == Emoticons.Exclaim) {
			Audio.PlaySound("snd_b.wav");
		}
		return emoticonObj;
	}
	/// <summary>
	/// Turns both entities toward each other through LookAt, which updates their animations when
	/// their facing changes.
	/// </summary>
	public void MutualLook(Entity other) {
		other.LookAt(GlobalPosition);
		LookAt(other.GlobalPosition);
	}
	/// <summary>
	/// Lerps Modulate from start (by default the current Modulate) to target over time units. It
	/// then sets target exactly, in case the last step fell short.
	/// </summary>
	public IEnumerator ColorChange(Color target, float time, Color? start = null) {
		start ??= Modulate;
		for(float i = 0; i <= time; i += Main.deltaTime) {
			Modulate = start.Value.Lerp(target, i / time);
			yield return null;
		}
		Modulate = target;
	}
	/// <summary>
	/// Advances the route one step per _Process. Within 1.5 pixels, or after the failsafe runs out,
	/// the point counts as reached: the body snaps onto it unless dontTP is set, moves on to the
	/// next point and resets the failsafe. After the last point it applies the stop animation and
	/// dirAtEnd, then calls StopMoving. Otherwise it sets Velocity for _PhysicsProcess to apply.
	/// pos needs at least one point.
	/// </summary>
	private void DoAutoMove() {
		if (moving != null) {
			float dist = GlobalPosition.DistanceTo(moving.pos[moving.current]);
			if (dist < 1.5f || (moving.doFailsafe && moving.failsafe >= AutoMove.maxFailsafe)) {
				if(!moving.dontTP) {
					GlobalPosition = moving.pos[moving.current];
				}
				moving.current++;
				moving.failsafe = 0;
				if (moving.current >= moving.pos.Length) {
					if(moving.stop != Animations.None) {
						currentAnim = moving.stop;
					}
					if(moving.dirAtEnd != Direction.None) {
						direction = moving.dirAtEnd;
						// Forced here so the stop animation and the final facing show at once;
						// without dirAtEnd, the stop animation waits for LateUpdate.
						UpdateAnim(true);
					}
					StopMoving();
					return;
				}
			}
			else {
				var dir = GlobalPosition.DirectionTo(moving.pos[moving.current]);
				// Slows down inside 5 pixels: at baseSpeed 64 and speed 1, being 2.5 pixels away
				// gives 64 * 0.5 = 32.
				Velocity = dir * moving.speed * baseSpeed * Mathf.Min(dist / 5, 1);
				if (moving.moving != Animations.None) {
					currentAnim = moving.moving;
				}
				if (moving.doFailsafe) {
					moving.failsafe += Main.deltaTime;
				}
				if(moving.doFacing) {
					LookAt(moving.pos[moving.current]);
				}
			}
		}
	}
	/// <summary>
	/// Looks only at the first four children. Each child fills at most one slot because of
	/// continue, and without force only slots holding no valid node are filled. The sprite then
	/// gets the shared SpriteBase material, replacing any it had.
	/// </summary>
	public void TryUpdateComponents(bool force = false) {
		for(var i = 0; i < 4; i++) {
			var child = GetChild(i);
			if(force || !IsInstanceValid(anim)) {
				if(child is AnimationPlayer a) {
					anim = a;
					continue;
				}
			}
			if(force || !IsInstanceValid(sprite)) {
				if(child is Sprite2D s) {
					sprite = s;
					continue;
				}
			}
			if(force || !IsInstanceValid(collider)) {
				if(child is CollisionShape2D c) {
					collider = c;
					continue;
				}
			}
			if(force || !IsInstanceValid(trigger)) {
				if(child is Area2D t) {
					trigger = t;
					continue;
				}
			}
		}
		if (sprite != null) {
			sprite.Material = spriteMat;
		}
	}
	/// <summary>
	/// Frees the three ghost sprites; UpdateTrail builds new ones the next time doTrail is on.
	/// </summary>
	public void ClearTrailObjs() {
		if (trail != null) {
			for (var i = 0; i < trail.Length; i++) {
				trail[i].QueueFree();
			}
			trail = null;
		}
	}
	/// <summary>
	/// Moves along Common.Beizier with the starting point as both start and end and a point height
	/// pixels above as the middle. It then snaps back to the start, so the last step leaves no
	/// drift. anim and endAnim are forced, so they restart even if already playing.
	/// </summary>
	public IEnumerator Jump(float height = 20, float time = 15, string anim = null, string endAnim = null) {
		var pos = GlobalPosition;
		var mid = GlobalPosition + (Vector2.Up * height);
		if(anim != null) {
			var str = (StringName)anim;
			ForceAnim(str);
		}
		for (float a = 0; a <= time; a += Main.deltaTime) {
			float progress = a / time;
			GlobalPosition = Common.Beizier(pos, mid, pos, progress);
			yield return null;
		}
		GlobalPosition = pos;
		if(endAnim != null) {
			StringName str = endAnim;
			ForceAnim(str);
		}

	}
	/// <summary>
	/// Ramps the overlay from new Color(), with all channels zero, toward color over time units,
	/// then back down, taking about 2 * time in all.
	/// </summary>
	public IEnumerator Blink(Color color, float time = 10) {
		for (float alpha = 0; alpha < 1; alpha += Main.deltaTime / time) {
			Color reference = new Color().Lerp(color, alpha);
			UpdateOverlayColor(reference);
			yield return null;
		}
		for (float alpha = 1; alpha >= 0; alpha -= Main.deltaTime / time) {
			Color reference = new Color().Lerp(color, alpha);
			UpdateOverlayColor(reference);
			yield return null;
		}
	}
	/// <summary>
	/// Instance shader parameters are set per node, so this tints only this sprite even though the
	/// material is shared.
	/// </summary>
	public void UpdateOverlayColor(in Color overlayColor) {
		sprite?.SetInstanceShaderParameter(overlayColorParam, overlayColor);
	}
	public Color GetOverlayColor() {
		if (sprite == null) { return Main.colorClear; }
		return (Color)sprite.GetInstanceShaderParameter(overlayColorParam);
	}
	public void UpdateOutlineColor(in Color outlineColor) {
		sprite?.SetInstanceShaderParameter(outlineColorParam, outlineColor);
	}
	public Color GetOutlineColor() {
		if (sprite == null) { return Main.colorClear; }
		return (Color)sprite.GetInstanceShaderParameter(outlineColorParam);
	}
	/// <summary>
	/// Sets the facing and restarts the animation even if the direction is unchanged.
	/// </summary>
	public void ChangeDirection(Direction dir) {
		direction = dir;
		UpdateAnim(true);
	}
	/// <summary>
	/// Replaces any route in progress and starts from the first point. doFacing, the failsafe and
	/// dontTP keep their AutoMove defaults, and dirAtEnd stays None.
	/// </summary>
	public void DoAutoMove(in Vector2[] target, float speed = 1, Animations moveAnim = Animations.Walk, Animations stopAnim = Animations.Idle) {
		moving = new AutoMove() {
			pos = target,
			speed = speed,
			moving = moveAnim,
			stop = stopAnim
		};
	}
	/// <summary>
	/// Immediate change that restarts the animation from its first frame.
	/// </summary>
	public void ChangeAnim(Animations a) {
		currentAnim = a;
		UpdateAnim(true);
	}
	/// <summary>
	/// With force false, the new animation only plays once LateUpdate notices the change.
	/// </summary>
	public void ChangeAnim(Animations a, bool force) {
		currentAnim = a;
		UpdateAnim(force);
	}

	/// <summary>
	/// Switching to RESET first makes Play start the target from its beginning, even when it is
	/// already the current track. Advance(0) applies its first frame now rather than on the next
	/// process step.
	/// </summary>
	public void ForceAnim(in StringName anim) {
		if (this.anim == null) { return; }
		this.anim.CurrentAnimation = resetAnim;
		this.anim.Play(anim);
		this.anim.Advance(0);
	}
	public void PlaySound(string name) {
		Audio.PlaySound(name);
	}
	/// <summary>
	/// Builds a two-leg, L-shaped route: first along one axis to line up with pos, then straight to
	/// it. Vertical lines up on Y first. Horizontal, or Auto when Common.Distance of the X values
	/// is smaller than that of the Y values, lines up on X first; otherwise Y goes first.
	/// </summary>
	public void DoAutoAlign(in Vector2 pos, float speed = 1, Animations moveAnim = Animations.Walk, Animations stopAnim = Animations.Idle, AlignDir alignDir = AlignDir.Auto, Direction lookAtEnd = Direction.None) {
		var target = new Vector2[2];
		if (alignDir == AlignDir.Vertical) {
			target[0] = new Vector2(GlobalPosition.X, pos.Y);
		}
		else {
			if (alignDir == AlignDir.Horizontal || Common.Distance(pos.X, GlobalPosition.X) < Common.Distance(pos.Y, GlobalPosition.Y)) {
				target[0] = new Vector2(pos.X, GlobalPosition.Y);
			}
			else {
				target[0] = new Vector2(GlobalPosition.X, pos.Y);
			}
		}
		target[1] = pos;
		DoAutoMove(target, speed, moveAnim, stopAnim);
		if(lookAtEnd != Direction.None) {
			moving.dirAtEnd = lookAtEnd;
		}
	}
	/// <summary>
	/// Starts the walk and yields until moving is cleared, either by reaching the point or by
	/// StopMoving being called elsewhere.
	/// </summary>
	public IEnumerator WaitAutoMove(Vector2 target, float speed = 1, Animations moveAnim = Animations.Walk, Animations stopAnim = Animations.Idle, Direction endDir = Direction.None, bool doFacing = true)
	{
		DoAutoMove(target, speed, moveAnim, stopAnim);
		moving.doFacing = doFacing;
		if(endDir != Direction.None) {
			moving.dirAtEnd = endDir;
		}
		while(moving != null) {
			yield return null;
		}
	}
	public void DoAutoMove(in Vector2 target, float speed = 1, Animations moveAnim = Animations.Walk, Animations stopAnim = Animations.Idle) {
		DoAutoMove([target], speed, moveAnim, stopAnim);
	}

	/// <summary>
	/// Casts the int with no range check; UpdateAnim picks up the new modifier in the next
	/// LateUpdate.
	/// </summary>
	public void ChangeMod(int mod) {
		animMod = (AnimMods)mod;
	}
	/// <summary>
	/// Runs a trail of three TopLevel ghost sprites, built only once doTrail is on. While doTrail
	/// stays on, every third call (trailDelay 2 plus the copying call) copies the sprite's texture,
	/// frame, flip, region and transform into the next ghost in turn. When doTrail turns off, the
	/// ghosts are hidden once and trailCD parks at -100.
	/// </summary>
	private void UpdateTrail() {
		if (doTrail && trail == null) {
			trail = new Sprite2D[3];
			for (var i = 0; i < trail.Length; i++) {
				trail[i] = new Sprite2D() {
					Name = "Trail" + i.ToString(),
					Visible = false,
					TopLevel = true
				};
				AddChild(trail[i]);
			}
		}
		if (trailCD > 0) {
			trailCD--;
		}
		else {
			if (trailCD > -50) {
				if (doTrail) {
					trail[currentTrail].Visible = true;
					trail[currentTrail].Texture = sprite.Texture;
					trail[currentTrail].Hframes = sprite.Hframes;
					trail[currentTrail].Vframes = sprite.Vframes;
					trail[currentTrail].FlipH = sprite.FlipH;
					trail[currentTrail].FlipV = sprite.FlipV;
					trail[currentTrail].Frame = sprite.Frame;
					trail[currentTrail].Offset = sprite.Offset;
					trail[currentTrail].SelfModulate = Main.colorTransparent;
					trail[currentTrail].GlobalPosition = sprite.GlobalPosition;
					trail[currentTrail].ZIndex = 3000;
					trail[currentTrail].RegionEnabled = sprite.RegionEnabled;
					trail[currentTrail].RegionRect = sprite.RegionRect;
					// Copied last, so the ghost takes the sprite's rotation and scale as well as
					// its position.
					trail[currentTrail].GlobalTransform = sprite.GlobalTransform;
					currentTrail++;
					if (currentTrail >= trail.Length) {
						currentTrail = 0;
					}
					trailCD = trailDelay;
				}
				else if (trail != null) {
					for (var i = 0; i < trail.Length; i++) {
						trail[i].Visible = false;
					}
					trailCD = -100;
				}

			}
			else if (doTrail) {
				// Resuming from the parked state: zero makes the next call copy a ghost.
				trailCD = 0;
			}
		}
	}
	/// <summary>
	/// The caller checks that shadowPoints is not empty. The nearest point is found again by
	/// squared distance every tenth frame, or when the old one is gone. The shadow copies the
	/// sprite's current frame and shifts 3 pixels away from that point.
	/// </summary>
	private void UpdateShadow() {
		if(Main.frameCount % 10 == 0 || !IsInstanceValid(nearestShadow)) {
			List<Node2D> shadowPoints = Room.current.shadowPoints.OrderBy(x => GlobalPosition.DistanceSquaredTo(x.GlobalPosition)).ToList();
			nearestShadow = shadowPoints[0];
		}
		internalShadow.Texture = sprite.Texture;
		internalShadow.Hframes = sprite.Hframes;
		internalShadow.Vframes = sprite.Vframes;
		internalShadow.FlipH = sprite.FlipH;
		internalShadow.FlipV = sprite.FlipV;
		internalShadow.Frame = sprite.Frame;
		internalShadow.Offset = sprite.Offset;
		internalShadow.RegionEnabled = sprite.RegionEnabled;
		internalShadow.RegionRect = sprite.RegionRect;
		internalShadow.GlobalPosition = sprite.GlobalPosition + GlobalPosition.DirectionTo(nearestShadow.GlobalPosition) * -3;
	}
	void ResetScale() {
		sprite.Scale = Vector2.One;
	}
	public override void _PhysicsProcess(double delta) {
		// Zero velocity skips the collision step entirely.
		if (Velocity != Vector2.Zero) {
			MoveAndSlide();
		}
	}
	/// <summary>
	/// Runs the animation first, then the shadow and trail, which copy the sprite's state; the
	/// trail waits until liveTime passes 1.
	/// </summary>
	public virtual void LateUpdate() {
		UpdateAnim(false);
		if (!noShading && IsInstanceValid(internalShadow) && Room.current.shadowPoints?.Length > 0) {
			UpdateShadow();
		}
		if (liveTime > 1) {
			UpdateTrail();
		}
		liveTime += Main.deltaTime;
	}
	/// <summary>
	/// Adds a sweat sprite, plays the flee sound, waits startDelay, turns the trail on and moves
	/// toward target (by default 200 pixels right of the position at call time). Each step lerps
	/// from the current position by i / time of the remaining gap, so it slows as it closes in.
	/// destroy frees the entity afterwards; doTrail stays on.
	/// </summary>
	public IEnumerator FleeAnim(float startDelay = 30, Vector2? target = null, bool sweat = true, bool destroy = false, bool sound = true, float time = 7) {
		if (sweat) {
			AddChild(new Sprite2D() {
				Texture = GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/Sweat.tres"),
				Position = new Vector2(-16, -35)
			});
		}
		target ??= Position + (Vector2.Right * 200);
		if (sound) {
			PlaySound("snd_defeatrun.wav");
		}
		if(startDelay > 0) {
			yield return Coroutine.Wait(startDelay);
		}
		doTrail = true;
		for (var i = 0f; i < time; i += Main.deltaTime) {
			Position = Position.Lerp(target.Value, i / time);
			yield return null;
		}
		if (destroy) {
			QueueFree();
		}
	}
	/// <summary>
	/// With no children, FlipH is enough. Once the sprite has children, such as the internal
	/// shadow, a negative X scale flips them too, and FlipH is cleared so the two flips do not
	/// cancel.
	/// </summary>
	public void FlipSprite(bool flip) {
		if (sprite.GetChildCount() == 0) {
			sprite.FlipH = flip;
		}
		else {
			sprite.Scale = new Vector2(flip ? -1 : 1, 1);
			sprite.FlipH = false;
		}
	}
	/// <summary>
	/// Maps a Direction to a unit vector for LookAt(Vector2), which treats unit vectors as offsets
	/// and forces the update. West maps to Right and East to Left; None and Side do nothing.
	/// </summary>
	public void LookAt(Direction dir, bool forceAnimUpdate = false) {
		switch(dir) {
			case Direction.North:
				LookAt(Vector2.Up, forceAnimUpdate); break;
			case Direction.South:
				LookAt(Vector2.Down, forceAnimUpdate); break;
			case Direction.West:
				LookAt(Vector2.Right, forceAnimUpdate); break;
			case Direction.East:
				LookAt(Vector2.Left, forceAnimUpdate); break;
		}
	}
	public void FaceTowards(Vector2 pos) {
		LookAt(pos);
	}
	/// <summary>
	/// The four unit vectors are taken as offsets from the entity and always force an animation
	/// update.
	/// </summary>
	public void LookAt(Vector2 pos, bool forceAnimUpdate = false, in DiagonalMove.DownDir diagonal = DiagonalMove.DownDir.None) {
		if(pos == Vector2.Down || pos == Vector2.Left || pos == Vector2.Right || pos == Vector2.Up) {
			pos = pos + GlobalPosition;
			forceAnimUpdate = true;
		}
		var oldDir = direction;
		// Single-direction entities only face sideways: a point to the right gives West, and
		// anything else, even straight above, gives East.
		if (singleDirection) {
			if (pos.X > GlobalPosition.X) {
				direction = Direction.West;
			}
			else {
				direction = Direction.East;
			}
		}
		else {
			// Snapped rounds each component of the unit direction: (0.8, 0.6) becomes (1, 1),
			// which maps to South, while (0.92, 0.39) becomes (1, 0), which maps to West. A zero
			// vector, when pos is on the entity, keeps the current facing.
			var cardinal = GlobalPosition.DirectionTo(pos).Snapped(Vector2.One);
			if(cardinal != Vector2.Zero) {
				direction = directions[cardinal];
			}
			// With a diagonal mode set, diagonal headings face sideways instead of North or South.
			if(diagonal != DiagonalMove.DownDir.None && diagonals.Contains(cardinal)) {
				direction = (pos.X) > GlobalPosition.X ? Direction.West : Direction.East;
			}
			
		}
		if (oldDir != direction || forceAnimUpdate) {
			UpdateAnim(true);
		}
	}
	/// <summary>
	/// With atEnd, or with neither flag, the switch happens after the wait. With tempChange alone,
	/// it switches now and restores the previous animation after the wait. atEnd wins if both flags
	/// are set.
	/// </summary>
	public IEnumerator DelayedAnim(float waitTime, Animations anim, bool tempChange = false, bool atEnd = false) {
		var curAnim = currentAnim;
		if(!atEnd && tempChange) {
			currentAnim = anim;
		}
		yield return Coroutine.Wait(waitTime);
		if(atEnd) {
			currentAnim = anim;
		} else if(tempChange) {
			currentAnim = curAnim;
		} else {
			currentAnim = anim;
		}
	}
	/// <summary>
	/// Clearing moving also ends WaitAutoMove loops; with anim None, the current animation is kept.
	/// </summary>
	public void StopMoving(Animations anim = Animations.None) {
		Velocity = Vector2.Zero;
		if (moving != null) {
			moving = null;
		}
		if (anim != Animations.None) {
			currentAnim = anim;
		}
	}
	/// <summary>
	/// Moves by direction * speed per Main.deltaTime unit for frameTime units; with useSprite set,
	/// only the sprite moves.
	/// </summary>
	public IEnumerator Slide(Vector2 direction, float frameTime, float speed = 1, bool useSprite = false) {
		float timer = 0;
		while (timer < frameTime) {
			if (useSprite) {
				sprite.Position += direction * speed * Main.deltaTime;
			}
			else {
				Position += direction * speed * Main.deltaTime;
			}
			yield return null;
			timer += Main.deltaTime;
		}
	}
	/// <summary>
	/// Loads the scene named after the ID from the characters folder and adds it to parent, which
	/// defaults to the current room. direction and position are set after AddChild, so _EnterTree
	/// sees scene defaults and the deferred LateStart records the final position.
	/// </summary>
	public static Entity Create(IDs id, Vector2 pos, Node parent = null, Direction direction = Direction.South) {
		parent ??= Room.current;
		var ent = GD.Load<PackedScene>("res://Objects/Characters/" + id.ToString() + ".tscn").Instantiate<Entity>();
		parent.AddChild(ent);
		ent.direction = direction;
		ent.GlobalPosition = pos;
		return ent;
	}
	/// <summary>
	/// Keys are the snapped unit directions from LookAt. Diagonals map to North or South, so only
	/// pure horizontals face sideways.
	/// </summary>
	public static readonly Dictionary<Vector2, Direction> directions = new() {
		{ Vector2I.Up, Direction.North },
		{ Vector2I.Down, Direction.South },
		{ Vector2I.Left, Direction.East },
		{ Vector2I.Right, Direction.West },
		{ new Vector2I(1, -1), Direction.North },
		{ new Vector2I(-1, -1), Direction.North },
		{ new Vector2I(1, 1), Direction.South },
		{ new Vector2I(-1, 1), Direction.South }
	};
	/// <summary>
	/// Diagonal keys that LookAt checks when a diagonal mode is given.
	/// </summary>
	public static readonly List<Vector2> diagonals = [
		new Vector2I(1, -1),
		new Vector2I(-1, -1),
		new Vector2I(1, 1),
		new Vector2I(-1, 1)
		];
	private static readonly Godot.Material spriteMat = GD.Load<Material>("res://Materials/SpriteBase.tres");
	public const string noiseSound = "snd_wing_ch1.wav";
	/// <summary>
	/// Filled in the first _EnterTree; null until some entity has entered the tree.
	/// </summary>
	public static Dictionary<Animations, StringName> animStrings;
	public static readonly StringName reflectionTag = "Reflect";
	public static readonly StringName outlineColorParam = "outline_color";
	public static readonly StringName overlayColorParam = "overlay_color";
	/// <summary>
	/// Played before a forced animation so the target restarts, and again when the entity re-enters
	/// the tree.
	/// </summary>
	public static readonly StringName resetAnim = "RESET";
	private static readonly System.Collections.Generic.HashSet<Animations> flippable = new() {
		Animations.Idle,
		Animations.Walk,
		Animations.Run,
		Animations.Sit,
		Animations.Talk
	};
	/// <summary>
	/// Inverse of directions for the four cardinals, turning a facing back into a unit vector.
	/// </summary>
	public static readonly Dictionary<Direction, Vector2> dirVectors = new() {
		{ Direction.North, Vector2.Up },
		{ Direction.South, Vector2.Down },
		{ Direction.East, Vector2.Left },
		{ Direction.West, Vector2.Right }
	};
	private const float fleeTime = 7;
	private const string sideAnimString = "Side";
}
