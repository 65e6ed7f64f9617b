/*
 * Runs a scripted boss attack in which a Pinstripe entity performs in stages, driven by a byte
 * state that _Process checks each frame and that coroutines advance. In states 0 and 1 a scrolling
 * corridor of duplicated pieces runs while GanchoShot1 and then GanchoShot2 fire pins at the soul,
 * each restarted from Corridor whenever the previous coroutine is done. State 3 waits for the
 * corridor to scroll away, state 4 bounces the entity around the board with circling pins and
 * drops giant pins every ten bounces, and state 5 plays the bow and ending transition. The shared
 * count field is reused as each phase's counter and reset when a phase hands over.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

public partial class PinstripeSpecial : Node2D {
	[Export] private PackedScene bulletPrefab;
	[Export] private Node2D corridorPart;
	/// <summary>
	/// Moved onto the entity at its origin in LateStart, so it follows the entity for the rest of
	/// the attack.
	/// </summary>
	[Export] private IBullet hitbox;
	[Export] private AudioStream bulletAppear;
	[Export] private AudioStream bulletShot;
	[Export] private AudioStream transitionSound;
	[Export] private AudioStream impactSound;
	[Export] private AudioStream firstSound;
	[Export] private AudioStream wooshSound;

	/// <summary>
	/// Created as a child of this node, so its Position is measured from the board centre where
	/// this node is placed.
	/// </summary>
	private Entity entity;
	/// <summary>
	/// Pieces still on screen; state 3 waits until this list is empty before the finale starts.
	/// </summary>
	private List<Node2D> corridorPieces = new List<Node2D>();
	/// <summary>
	/// Countdown to the next corridor piece, reset to 10 after each spawn.
	/// </summary>
	private float cd;
	private float timer;
	/// <summary>
	/// Finale speed; it grows by 0.75 per bounce and is never reset, so after ten bounces it is 2.5
	/// + 10 × 0.75 = 10.
	/// </summary>
	private float spinspd = 2.5f;
	/// <summary>
	/// Phase: 0 and 1 are the two shooting parts, 3 clears the corridor, 4 is the bouncing finale,
	/// and 5 is the ending, where _Process does nothing.
	/// </summary>
	private byte state;
	private bool ganchoset;
	/// <summary>
	/// Counts volleys in states 0 and 1 and bounces in state 4.
	/// </summary>
	private int count;
	/// <summary>
	/// Giant-pin drops done so far; the third one ends the attack.
	/// </summary>
	private int times;

	private Node2D bulletHolder;
	private Vector2 dir;
	/// <summary>
	/// Half the board size, used as the finale's bounce bounds and for the giant pins' start and
	/// landing heights.
	/// </summary>
	private Vector2 blimit;
	private Coroutine special;
	private MoveAhead[] lastBullets;
	private MoveAhead[] giantPins;

	private readonly StringName southAnim = "SouthFloat";
	private readonly StringName launchanim1 = "CapeOpen";
	private readonly StringName launchanim2 = "CapeDown";
	private readonly StringName shot2anim = "SideFloat";

	private readonly Vector2 hoverPos = Vector2.Up * 60;
	private readonly Vector2 part2Scale = new Vector2(2f, 2.5f);

	public override void _EnterTree() {
		GlobalPosition = BattleDR.current.activeBoard.GlobalPosition;
		entity = Entity.Create(Entity.IDs.Pinstripe, Vector2.Zero, this);
		entity.Position = Vector2.Up * 100;
		entity.Visible = false;
		// Runs after this node has finished entering the tree; LateStart then reparents the hitbox
		// and starts the intro.
		CallDeferred(MethodName.LateStart);
		entity.ZIndex = 4096;
		// The board timer stays infinite until Ending sets it to 0 as its last step.
		BattleDR.current.activeBoard.timer = float.PositiveInfinity;
		BattleDR.current.forceMes = 10;
		blimit = BattleDR.current.activeBoard.boardSize / 2;
	}

	private void LateStart() {
		entity.ProcessMode = ProcessModeEnum.Always;
		entity.collider.Disabled = true;
		special = Coroutine.Start(GanchoAppear1(), this);
		hitbox.Reparent(entity);
		hitbox.Position = Vector2.Zero;
		Audio.PlaySound(firstSound);
	}

	public override void _Process(double delta) {
		switch (state) {
			case 0 or 1 or 2 or 3:
				Corridor();
				break;
			case 4:
				FinalAct();
				break;
		}
	}

	private void FinalAct() {
		// Movement pauses while a launch or giant-pin coroutine runs; a null coroutine does not
		// block it.
		if (special?.done == false) return;
		bulletHolder.GlobalRotationDegrees += Main.deltaTime * 5f;
		entity.GlobalPosition += dir * Main.deltaTime * spinspd;
		// Each wall reflects dir with its inward normal: for dir (1,1) at the right wall,
		// Bounce(Left) gives (-1,1). The side walls sit 10 inside the board and the top sits 50
		// inside.
		if(entity.Position.X > blimit.X - 10) {
			dir = dir.Bounce(Vector2.Left);
			Bounced();
		}
		if (entity.Position.X < -blimit.X + 10) {
			dir = dir.Bounce(Vector2.Right);
			Bounced();
		}
		if (entity.Position.Y > blimit.Y) {
			dir = dir.Bounce(Vector2.Up);
			Bounced();
		}
		if (entity.Position.Y < -blimit.Y + 50) {
			dir = dir.Bounce(Vector2.Down);
			Bounced();
		}
		// Ten bounces trigger a giant-pin drop, and the early return above freezes the entity
		// until it finishes.
		if (count >= 10) {
			count = 0;
			special = Coroutine.Start(GanchoShot3());
		}
	}

	public override void _ExitTree() {
		CameraController.Transition(Main.colorClear);
	}

	private IEnumerator Ending() {
		entity.FlipSprite(false);
		// At the first step the entity jumps to 300 above the board centre, then glides to
		// hoverPos.
		Vector2 startPos = Vector2.Up * 300;
		entity.anim.Play(southAnim);
		Audio.PlaySound(bulletAppear);
		// duration is 60, so the move lasts about 61 units; SmoothStep clamps, holding hoverPos over the last
		// unit.
		for (float t = 0, duration = t + 60; t <= duration + 1; t += Main.deltaTime) {
			entity.Position = startPos.Lerp(hoverPos, Mathf.SmoothStep(0, 1, t / duration));
			yield return null;
		}
		yield return Coroutine.Wait(30);
		entity.anim.Play("Bow");
		Audio.PlaySound("snd_crowd_cheer_single.wav");
		yield return Coroutine.Wait(60);
		// _ExitTree later fades the camera back from this white to clear.
		yield return CameraController.WaitTransition(Main.colorWhite, 180, 4000);
		BattleDR.current.activeBoard.timer = 0;
	}

	/// <summary>
	/// Shared by all four walls, so a corner hit in one frame counts as two bounces.
	/// </summary>
	private void Bounced() {
		count++;
		Audio.PlaySound(impactSound);
		CameraController.Shake(5, 1);
		spinspd += 0.75f;
	}

	private void GiantPinLand() {
		CameraController.Shake(5, 1);
		Audio.PlaySound("snd_screenshake.wav");
	}

	/// <summary>
	/// Moves from the spawn point 100 above centre to (0,20) over 10 units; t runs one unit past
	/// duration and Min clamps, so the last step lands on the target.
	/// </summary>
	private IEnumerator GanchoAppear1() {
		Vector2 startPos = entity.Position;
		Vector2 targetPos = new Vector2(0, 20);
		entity.ShakeAnimChange("SideFloatT", 10, 1, "snd_wing_ch1.wav");
		for (float t = 0, duration = 10; t <= duration + 1; t += Main.deltaTime) {
			entity.Position = startPos.Lerp(targetPos, Mathf.Min(1, t / duration));
			yield return null;
		}
		Audio.PlaySound(transitionSound);
		entity.ShakeAnimChange(shot2anim, 10, 1, "snd_wing_ch1.wav");
	}

	private IEnumerator GanchoAppear2() {
		Vector2 startPos = entity.Position;
		// Moves to the right side, where state 1 fires its sideways volleys.
		Vector2 targetPos = new Vector2(120, 30);
		entity.ShakeAnimChange("SideFloatT", 10, 1, "snd_wing_ch1.wav");
		for (float t = 0, duration = 40; t <= duration + 1; t += Main.deltaTime) {
			entity.Position = startPos.Lerp(targetPos, Mathf.Min(1, t / duration));
			yield return null;
		}
		Audio.PlaySound(transitionSound);
		entity.ShakeAnimChange(shot2anim, 10, 1, "snd_wing_ch1.wav");
	}

	/// <summary>
	/// First part: Gancho rises to hover over the board and drops rows of pins at the soul, three
	/// volleys, then moves to the side for the second part.
	/// </summary>
	private IEnumerator GanchoShot1() {
		// Only the first volley flies the entity to hoverPos; later ones start wherever the sway
		// in Corridor left it.
		if (!ganchoset) {
			entity.anim.Play(southAnim);
			yield return Common.Move(entity, hoverPos, 30, true, null, true);
			ganchoset = true;
		}
		lastBullets = new MoveAhead[4];
		for (int i = 0; i < lastBullets.Length; i++) {
			Audio.PlaySound(bulletAppear);
			// Four pins in a row at x offsets -45, -15, 15 and 45, spawned 8 units apart and
			// turned to point down.
			lastBullets[i] = (MoveAhead)BattleDR.NewBullet(bulletPrefab, entity.GlobalPosition + new Vector2(-45 + 30 * i, 20));
			lastBullets[i].GlobalRotationDegrees = 90;
			yield return Coroutine.Wait(8);
		}
		for (int i = 0; i < lastBullets.Length; i++) {
			Audio.PlaySound(bulletShot);
			entity.ShakeAnimChange(i % 2 != 0 ? launchanim2 : launchanim1, 10, 2);
			lastBullets[i].LookAt(BattleDR.current.soul.GlobalPosition);
			// Speed follows the facing set by LookAt, so each pin flies 5 per unit toward where
			// the soul was at its own shot.
			lastBullets[i].speed = lastBullets[i].Transform.X * 5;
			lastBullets[i].Fade(60);
			yield return Coroutine.Wait(15);
		}
		entity.anim.Play(southAnim);
		count++;
		// After the third volley, state 1 is set and the entity moves aside; Corridor then starts
		// GanchoShot2.
		if (count >= 3) {
			count = 0;
			state = 1;
			yield return GanchoAppear2();
		}
		yield return Coroutine.Wait(30);
	}

	/// <summary>
	/// The finale's launch: the first time Gancho drops in from above with four pins circling him;
	/// each time he then sets off in a random downward direction.
	/// </summary>
	private IEnumerator GanchoAppear3(bool first) {
		if (first) {
			Audio.PlaySound(wooshSound);
			entity.anim.Play(southAnim);
			entity.FlipSprite(false);
			bulletHolder = new Node2D();
			entity.AddChild(bulletHolder);
			for (int i = 0; i < 4; i++) {
				// Four pins 30 from the entity, one every 90 degrees, each pointing outward;
				// parenting them to bulletHolder lets FinalAct spin them all at once.
				MoveAhead pin = (MoveAhead)BattleDR.NewBullet(bulletPrefab, Vector2.Right.Rotated(Mathf.Tau * i / 4) * 30, bulletHolder, true);
				pin.Rotation = Mathf.Tau * i / 4;
			}
			yield return Common.Move(entity, Vector2.Zero, 40, true, Vector2.Up * 300, true);
			GiantPinLand();
		}
		entity.ShakeAnimChange(launchanim1, 10, 2);
		yield return Coroutine.Wait(20);
		// Launch direction within 45 degrees either side of straight down.
		dir = Vector2.Down.Rotated(Mathf.DegToRad(GD.RandRange(-45, 45)));
	}

	/// <summary>
	/// Every ten bounces: two giant pins fall on either side of the soul. After the third time the
	/// show ends; otherwise Gancho sets off again.
	/// </summary>
	private IEnumerator GanchoShot3() {
		entity.anim.Play(southAnim);
		giantPins = new MoveAhead[2];
		// The soul's x relative to the board centre, so i = 0 lands at soulX - 20 and i = 1 at
		// soulX + 20.
		float soulX = ToLocal(BattleDR.current.soul.GlobalPosition).X;
		for (int i = 0; i < giantPins.Length; i++) {
			Audio.PlaySound(bulletAppear);
			giantPins[i] = (MoveAhead)BattleDR.NewBullet(bulletPrefab, GlobalPosition + new Vector2(soulX + (i * 2 - 1) * 20, -blimit.Y - 40));
			giantPins[i].Scale *= part2Scale;
			giantPins[i].GlobalRotationDegrees = 90;
		}
		yield return Coroutine.Wait(20);
		Audio.PlaySound(bulletShot);
		foreach (MoveAhead pin in giantPins) {
			pin.speed = Vector2.Down * 8;
		}
		// Only the first pin is watched: both fall at the same speed from the same height, and the
		// wait stops at the bottom edge or when the pin is freed.
		while (IsInstanceValid(giantPins[0]) && giantPins[0].GlobalPosition.Y < GlobalPosition.Y + blimit.Y) {
			yield return null;
		}
		GiantPinLand();
		foreach (MoveAhead pin in giantPins) {
			if (IsInstanceValid(pin)) {
				pin.speed = Vector2.Zero;
				pin.Fade(30);
			}
		}
		times++;
		if (times >= 3) {
			state = 5;
			yield return Ending();
		} else {
			yield return GanchoAppear3(false);
		}
	}

	private IEnumerator GanchoShot2() {
		entity.anim.Play(shot2anim);
		var bullets = new MoveAhead[3];
		for (int i = 0; i < bullets.Length; i++) {
			// Three enlarged pins left of the entity at random heights, invisible until they fade
			// in.
			bullets[i] = (MoveAhead)BattleDR.NewBullet(bulletPrefab, entity.GlobalPosition + new Vector2(-30, GD.RandRange(-40, 40)));
			bullets[i].Modulate = Main.colorClear;
			bullets[i].Scale *= part2Scale;
			bullets[i].type = IBullet.Type.Normal;
		}
		for (int i = 0; i < bullets.Length; i++) {
			Audio.PlaySound(bulletAppear);
			float t = 0;
			const float duration = 20;
			// Each pin in turn fades in over about 21 units while turning from 360 to 180 degrees,
			// ending pointed left.
			for (; t <= duration + 1; t += Main.deltaTime) {
				float progress = Mathf.Min(1, t / duration);
				bullets[i].GlobalRotationDegrees = Mathf.Lerp(360, 180, progress);
				// Every bullet here is Normal, never Orange, so the fade always ends on cyan.
				bullets[i].Modulate = Main.colorClear.Lerp(bullets[i].type != IBullet.Type.Orange ? Main.colorCyan : Main.colorOrange, progress);
				yield return null;
			}
		}
		int shotIndex = 0;
		for (; shotIndex < bullets.Length; shotIndex++) {
			Audio.PlaySound(bulletShot);
			// Alternates cape animations using shotIndex + count, so each wave begins on a different
			// pose from the last.
			entity.ShakeAnimChange((shotIndex + count) % 2 != 0 ? launchanim2 : launchanim1, 10, 2);
			bullets[shotIndex].LookAt(BattleDR.current.soul.GlobalPosition);
			const float duration = 30;
			// Moved by hand rather than through speed: 11.5 per unit along its facing for about 31
			// units, then freed.
			for (float t = 0; t <= duration + 1; t += Main.deltaTime) {
				bullets[shotIndex].GlobalPosition += bullets[shotIndex].Transform.X * (Main.deltaTime * 11.5f);
				yield return null;
			}
			bullets[shotIndex].QueueFree();
		}
		count++;
		// State 3 stops new corridor pieces and lifts the entity; the finale then waits for the
		// scroll to remove every piece.
		if (count >= 3) {
			entity.anim.Play("Idle");
			state = 3;
			count = 0;
			while (corridorPieces.Count > 0) {
				yield return null;
			}
			state = 4;
			special = Coroutine.Start(GanchoAppear3(true), this);
		}
	}

	private void Corridor() {
		// A new volley starts only once the previous coroutine is done, so the volleys run back to
		// back.
		if (special?.done ?? false) {
			if (state == 0) {
				special = Coroutine.Start(GanchoShot1(), this);
			} else if (state == 1) {
				special = Coroutine.Start(GanchoShot2(), this);
			}
		}
		// The entity eases toward a point that sways ±80 across and ±20 up and down around
		// hoverPos; the small lerp factor smooths the motion.
		if (ganchoset && state == 0)
			entity.Position = entity.Position.Lerp(hoverPos + new Vector2(Common.SinOverTime(0.125f) * 80, Common.SinOverTime(0.1f) * 20), Main.deltaTime * 0.025f);
		// Only the height follows the soul, staying 30 below it.
		if (state == 1) {
			entity.GlobalPosition = entity.GlobalPosition.Lerp(new Vector2(entity.GlobalPosition.X, BattleDR.current.soul.GlobalPosition.Y + 30), Main.deltaTime * 0.02f);
		} else if (state == 3) {
			entity.Position += Vector2.Up * (Main.deltaTime * 3);
		}
		// Pieces spawn every 10 units only while state is below 3, each raised by a sine of timer
		// so the corridor waves.
		if (cd > 0) {
			cd -= Main.deltaTime;
		} else if (state < 3) {
			Node2D piece;
			AddChild(piece = (Node2D)corridorPart.Duplicate());
			piece.GlobalPosition += Vector2.Up * (Common.SinOverVar(timer, 1.25f) * 50 - 30);
			corridorPieces.Add(piece);
			piece.Modulate = Main.colorGray;
			piece.ZIndex = -1;
			// Turns the copy's first two children to 90 and -90 degrees, facing down and up.
			for (int i = 0; i < 2; i++) {
				piece.GetChild<Node2D>(i).GlobalRotationDegrees = i == 0 ? 90 : -90;
			}
			cd = 10;
		}
		// Walks backwards so RemoveAt skips nothing; pieces scroll left 5 per unit and are freed
		// past x -240.
		for (int i = corridorPieces.Count - 1; i >= 0; i--) {
			corridorPieces[i].GlobalPosition += Vector2.Left * (5 * Main.deltaTime);
			if (corridorPieces[i].Position.X < -240) {
				corridorPieces[i].QueueFree();
				corridorPieces.RemoveAt(i);
			}
		}
		timer += Main.deltaTime;
	}
}
