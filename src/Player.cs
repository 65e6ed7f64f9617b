using Godot;
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Turns input into walking, running, inspecting, the water gun, the pause menus and the swap
/// between the halves of a split party, and lays the trail the followers walk along. Main creates
/// it; Party.SpawnNewPlayer hands it the leader through SetUp.
/// </summary>
public partial class Player : Node
{
	public static Player instance;
	/// <summary>
	/// The entity under control, the same as instance.controlling.
	/// </summary>
	public static Entity entity;
	public static Node2D soul;
	/// <summary>
	/// An entity with either animation has dark-world versions of its animations.
	/// </summary>
	public static readonly StringName dwAnimTest = "SouthIdleDW", dwAnimTest2 = "SideIdleDW";

	[Signal] public delegate void WasHurtEventHandler();

	public bool canInput = true;
	public List<Follower> followers = [];
	/// <summary>
	/// baseEntity leads the party and lays the trail; splitEntity is a member split off from it and
	/// controlled on its own; lastEntity was under control before the last AssumeControl.
	/// </summary>
	public Entity baseEntity, controlling, splitEntity, lastEntity;
	public MoveAhead bullet;
	/// <summary>
	/// A party kept aside to be put back later.
	/// </summary>
	public List<int> archive = [];
	/// <summary>
	/// The trail: pos[steps] is the newest step, and follower i stands followDelay * (i + 1) steps
	/// behind it.
	/// </summary>
	public List<Vector2> pos = [];
	public Slide slide;
	public Node2D onPlatform;
	public DiagonalMove.DownDir diagonal = DiagonalMove.DownDir.None;
	public Vector2 lastDelta = Vector2.Down;
	public float followDelay = 10;
	/// <summary>
	/// Frames the run has been held, up to 100; from 80 the run is at full speed.
	/// </summary>
	public float runTime;
	public float dangerZoneCD;
	public float inputCD;
	public float stepCD;
	public bool waitForMove, doRunAnim, allowSwitchWithBullet, lockMenu, splitParty;

	private bool walking;
	private float hurtCD;

	private const int steps = 100, bulletDamage = 10;
	private const float interactReach = 20, runMax = 100, fullRun = 80, stepDelay = 20, hurtIframes = 40, endCD = 10;

	public static void SetUp(Entity e)
	{
		instance.baseEntity = e;
		AssumeControl(e, true);
		SetDWMod(e);
		instance.ResetFollowStep();
	}

	/// <summary>
	/// Hands input to another entity; the camera follows it. unSplit ends any split, and particle
	/// marks the change with the member's split particle.
	/// </summary>
	public static void AssumeControl(Entity e, bool unSplit = false, bool particle = false)
	{
		if (!IsInstanceValid(e)) return;
		if (IsInstanceValid(instance.controlling) && instance.controlling != e)
		{
			instance.Halt();
			if (IsInstanceValid(soul)) soul.Modulate = Main.colorClear;
		}
		instance.lastEntity = instance.controlling;
		instance.controlling = entity = e;
		soul = e.soul ?? soul;
		if (unSplit)
		{
			instance.splitEntity = null;
			instance.splitParty = false;
		}
		CameraController.instance.follow = e;
		if (particle) Party.PlaySplitParticle(e);
		instance.UpdateDangerOverlay();
	}

	public static bool IsPartySplit() => instance.splitEntity != null || instance.splitParty;

	/// <summary>
	/// Shows or hides the controlled entity, and with all the rest of the party too.
	/// </summary>
	public static void SetActive(bool state, bool all)
	{
		Main.SetActive(entity, state);
		if (all)
		{
			foreach (Entity e in Party.GetAllFollowers())
				Main.SetActive(e, state);
		}
	}

	/// <summary>
	/// Points lastDelta, the way Confirm reaches, where the entity faces, after events turned it.
	/// </summary>
	public static void UpdateLastDir()
	{
		if (IsInstanceValid(entity) && Entity.dirVectors.TryGetValue(entity.direction, out Vector2 dir))
			instance.lastDelta = dir;
	}

	/// <summary>
	/// Whatever is under control apart from the leader becomes the split entity.
	/// </summary>
	public static void UpdateSplitEntity() => instance.splitEntity = entity == instance.baseEntity ? null : entity;

	/// <summary>
	/// In the dark world an entity that has dark-world animations gets the DW modifier, as
	/// Room.SpawnFollowers gives it to spawned followers; its animation follows on the next update.
	/// </summary>
	public static void SetDWMod(Entity e)
	{
		if (SaveFile.current.flags.Contains(SaveFile.Flags.IsInDW) && (e.anim.HasAnimation(dwAnimTest) || e.anim.HasAnimation(dwAnimTest2)))
			e.animMod = Entity.AnimMods.DW;
	}

	public override void _Process(double delta)
	{
		if (inputCD > 0) inputCD -= Main.deltaTime;
		if (dangerZoneCD > 0) dangerZoneCD -= Main.deltaTime;
		// The soul shows while danger lasts and fades out after it.
		if (IsInstanceValid(soul)) soul.Modulate = soul.Modulate.Lerp(InDanger() ? Main.colorWhite : Main.colorClear, Main.deltaTime * 0.2f);
		if (!IsInstanceValid(controlling)) return;

		if (!canInput || Main.isBusy || inputCD > 0 || controlling.moving != null)
		{
			Halt();
			return;
		}
		if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm])) Confirm();
		else if (Input.IsActionJustPressed(Main.keys[6]) && !lockMenu) Menu();
		else Move();
	}

	public override void _PhysicsProcess(double delta)
	{
		// Only the leader lays the trail, and only while input walks it.
		if (walking && controlling == baseEntity && !splitParty && pos.Count > steps && baseEntity.GlobalPosition != pos[steps])
			AddFollowerStep(false);

		if (hurtCD > 0) hurtCD -= Main.physisDelta;
		else if (InDanger() && canInput && Main.inEvent == null && IsInstanceValid(soul) && SoulHit()) Damage(bulletDamage, true);
	}

	private void Move()
	{
		bool sliding = slide != null && controlling.currentAnim == Entity.Animations.Slide;
		Vector2 dir = Main.GetDirection(diagonal);
		// A slide carries the entity down; input only steers it sideways.
		if (sliding) dir = new Vector2(dir.X, 1);
		if (dir == Vector2.Zero)
		{
			Halt();
			return;
		}
		bool running = Input.IsActionPressed(Main.keys[5]) != Settings.file.run;
		waitForMove = false;
		walking = true;
		runTime = running ? Mathf.Min(runTime + Main.deltaTime, runMax) : 0;
		doRunAnim = runTime >= fullRun;
		lastDelta = dir;
		controlling.Velocity = dir * controlling.baseSpeed * (sliding || doRunAnim ? 2 : running ? 1.5f : 1);
		if (!sliding)
		{
			controlling.LookAt(controlling.GlobalPosition + dir, false, diagonal);
			controlling.currentAnim = doRunAnim && controlling.animMod == Entity.AnimMods.DW ? Entity.Animations.Run : Entity.Animations.Walk;
		}
		stepCD -= Main.deltaTime;
		if (stepCD <= 0 && Room.current?.stepSound != null)
		{
			Audio.PlaySound(Room.current.stepSound);
			stepCD = running ? stepDelay / 2 : stepDelay;
		}
	}

	/// <summary>
	/// Inspects what lies ahead; with nothing there the leader fires the water gun if the room
	/// gave it shots. Input stays off until the interaction hands it back.
	/// </summary>
	private void Confirm()
	{
		Interacteable target = Entity.closestItem = FindInteractable();
		if (target == null && !(Room.current?.waterBullet > 0 && controlling == baseEntity)) return;
		Halt();
		canInput = false;
		if (target != null) target.Interact();
		else Main.inEvent = Coroutine.Start(CommonEvents.ShootWater());
	}

	private Interacteable FindInteractable()
	{
		Vector2 from = controlling.GlobalPosition, to = from + lastDelta.Normalized() * interactReach;
		var ignore = new Godot.Collections.Array<Rid> { controlling.GetRid() };
		Common.RayCast hit;
		// Areas and entities in the way are looked past; anything else, such as a wall, ends the
		// search.
		while ((hit = Common.DoRaycast(from, to, uint.MaxValue, ignore, true)) != null)
		{
			if (hit.obj is Interacteable item) return item;
			if (hit.obj is not (Area2D or Entity)) return null;
			ignore.Add(((CollisionObject2D)hit.obj).GetRid());
		}
		return null;
	}

	/// <summary>
	/// Opens the pause menu of the world the party is in. While the party is split the key swaps
	/// control between its halves instead; a water shot in flight holds the swap back unless a
	/// redirector allowed it.
	/// </summary>
	private void Menu()
	{
		if (splitEntity != null)
		{
			if (IsInstanceValid(bullet) && !allowSwitchWithBullet)
			{
				Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
				return;
			}
			AssumeControl(controlling == baseEntity ? splitEntity : baseEntity, false, true);
			return;
		}
		Halt();
		canInput = false;
		if (SaveFile.current.flags.Contains(SaveFile.Flags.IsInDW)) DWMenu.instance.Open();
		else LWMenu.instance.Open();
	}

	/// <summary>
	/// Stops a walk that input started; moves started by events are left alone.
	/// </summary>
	private void Halt()
	{
		if (walking && IsInstanceValid(controlling) && controlling.moving == null) controlling.StopMoving(Entity.Animations.Idle);
		walking = doRunAnim = false;
		runTime = 0;
	}

	private bool InDanger() => dangerZoneCD > 0 || (IsInstanceValid(DangerZone.instance) && DangerZone.instance.inside);

	/// <summary>
	/// Overworld shots live on Main.OWLayer; a visible one over the soul hits it.
	/// </summary>
	private static bool SoulHit()
	{
		var query = new PhysicsPointQueryParameters2D { Position = soul.GlobalPosition, CollisionMask = Main.OWLayer, CollideWithAreas = true, CollideWithBodies = false };
		foreach (var hit in Main.worldSpace.DirectSpaceState.IntersectPoint(query))
		{
			if ((hit["collider"].AsGodotObject() as CanvasItem)?.IsVisibleInTree() == true) return true;
		}
		return false;
	}

	/// <summary>
	/// Deferred after a new leader is spawned: spawns the flagged members still missing, gives the
	/// followers the world's look and gathers them on the leader.
	/// </summary>
	public void FollowerSetUp()
	{
		Party.SpawnFollowers();
		foreach (Follower f in followers) SetDWMod(f);
		Party.TeleportFollowers();
	}

	// Node methods, so that they can be deferred.
	public void PartyStop()
	{
		Halt();
		Party.StopMoving();
	}

	public void StopInput() => canInput = false;

	/// <summary>
	/// Lets the party out of a gate that closed on it, once the collider is back in the physics
	/// world.
	/// </summary>
	public void DelayedPartyMoveSlide() => Coroutine.Start(AfterPhysics(Party.MoveAndSlide), null, true);

	/// <summary>
	/// Moves followers off blocks that rose under them, once the colliders are back.
	/// </summary>
	public void DelayedColCheck() => Coroutine.Start(AfterPhysics(Party.CheckColliders), null, true);

	private static IEnumerator AfterPhysics(Action action)
	{
		yield return null;
		action();
	}

	/// <summary>
	/// Records the leader's position as the newest step; backwards steps the trail back instead,
	/// so the followers retrace it.
	/// </summary>
	public void AddFollowerStep(bool backwards)
	{
		if (backwards)
		{
			pos.Insert(0, pos[0]);
			pos.RemoveAt(pos.Count - 1);
		}
		else
		{
			pos.Add(baseEntity.GlobalPosition);
			pos.RemoveAt(0);
		}
	}

	/// <summary>
	/// Fills the trail with the leader's position, so followers gather on it from where they are.
	/// </summary>
	public void ResetFollowStep()
	{
		pos.Clear();
		for (int i = 0; i <= steps; i++) pos.Add(baseEntity.GlobalPosition);
	}

	/// <summary>
	/// Takes HP from the party (never below 1 with survive), then gives invincibility frames and
	/// tells listeners through WasHurt.
	/// </summary>
	public void Damage(int amount, bool survive = false, bool onlyInParty = true)
	{
		Party.ChangeHP(-amount, survive, onlyInParty);
		hurtCD = hurtIframes + Party.GetIframes();
		Audio.PlaySound("snd_hurt1.wav");
		CameraController.Shake(7, CameraController.defaultShake);
		DWMenu.instance.showHP = 60;
		Party.UpdateHUD(false);
		EmitSignal(SignalName.WasHurt);
	}

	/// <summary>
	/// Gives input back once text or a menu closes; the cooldown keeps the closing key from acting
	/// again.
	/// </summary>
	public void EndInteraction()
	{
		canInput = true;
		inputCD = endCD;
	}

	public void ResetWaterBullet()
	{
		bullet = null;
		allowSwitchWithBullet = false;
	}

	/// <summary>
	/// Shows the soul at once when danger starts.
	/// </summary>
	public void UpdateDangerOverlay()
	{
		if (IsInstanceValid(soul)) soul.Modulate = InDanger() ? Main.colorWhite : Main.colorClear;
	}
}
