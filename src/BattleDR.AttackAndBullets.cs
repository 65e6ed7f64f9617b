/*
 * Runs the party's attack phase and the enemies' bullet-board turn, together with the soul's
 * movement, grazing and hit handling. DoAttack spawns one timing bar per attacking member and
 * fires the bars on Confirm. It then waits for fleeing entries and either ends the battle or sets
 * state to DoEnemy. DoEnemy runs queued turns, picks a board through AnySpecial or
 * GetPossibleBoards, lets other enemies' support moves play and grows the box while blurbs show.
 * Each frame it then drives SoulPosition, DoGrazing and BulletBoardInput, where PlayerHurt can
 * hand over to a battle end or game over. Afterwards the box shrinks and EndTurn runs the fixed
 * enemy events before AdvanceTurn; shootCD, iFrames, grazeCD and activeBoard are shared by all
 * these steps, and shootCD also times dashes and soul spins.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public partial class BattleDR : Node2D {
	/// <summary>
	/// The party's attack phase: timing bars for every member whose chosen action is Attack, then
	/// the wait for fleeing entries, then either the battle's end or the hand-off to DoEnemy
	/// through state.
	/// </summary>
	IEnumerator DoAttack() {
		if (forceEnd)
			yield break;
		lastPotentialEndState = EndState.Defeated;
		DWMenu.instance.battleText.Text = "";
		List<int> partyChoices = new();
		List<int> order = new();
		for (int i = 0; i < party.Count; i++) {
			// selectedAction may be null, and then the member is skipped.
			if (party[i].selectedAction?[0] == Battlers.ActionType.Attack) {
				partyChoices.Add(i);
				order.Add(i);
			}
		}
		if (partyChoices.Count > 0) {
			AttackActionCommand.actionCD = 0f;
			AttackActionCommand[] bars = new AttackActionCommand[partyChoices.Count];
			// Shuffling by random Guid keys means the bars are created, and get their priority, in
			// random member order, while each bar keeps its member's row.
			order = order.OrderBy(x => Guid.NewGuid()).ToList();
			for (int i = 0; i < partyChoices.Count; i++) {
				bars[i] = GD.Load<PackedScene>("res://Objects/UI/ActionCommand.tscn").Instantiate<AttackActionCommand>();
				// Priorities run from order.Count down to 1, so each bar gets a different one.
				bars[i].ProcessPriority = order.Count - i;
				bars[i].linked = party[order[i]];
				CameraController.instance.ui.AddChild(bars[i]);
				// With more than three active members the bars are drawn at half height with 9
				// pixels between rows instead of 17, e.g. slot 2 sits at y 94 rather than 110.
				if (SaveFile.current.activeParty.Count > 3) {
					bars[i].Scale = new Vector2(1,0.5f);
					bars[i].Position = new Vector2(-94,76+9*order[i]);
				} else {
					bars[i].Position = new Vector2(-94,76+17*order[i]);
				}
			}
			// Bars whose markers lie within 15 pixels of each other are snapped to the same X. For
			// example, markers at 100 and 110 both end up at 100. A bar in done is never moved
			// again, but it can still serve as the anchor for others.
			List<int> done = new();
			for (int i = 0; i < bars.Length; i++) {
				for (int j = 0; j < bars.Length; j++) {
					if (i != j && !done.Contains(j)) {
						if (Mathf.Abs(bars[j].bar.Position.X - bars[i].bar.Position.X) < 15f) {
							done.Add(j);
							bars[j].bar.Position = new Vector2(bars[i].bar.Position.X, bars[j].bar.Position.Y);
						}
					}
				}
			}
			yield return null;
			Common.FillArray(ref order, order.Count, 0);
			// From here order holds bar indices sorted by marker X, so each Confirm press reaches
			// the bars from the lowest X upward.
			order = order.OrderBy(x => bars[x].bar.Position.X).ToList();
			do {
				// actionCD is the shared static countdown, reset to zero before the bars are made
				// and lowered here by deltaTime.
				if (AttackActionCommand.actionCD > 0) {
					AttackActionCommand.actionCD -= Main.deltaTime;
				}
				if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm])) {
					// One press activates the first inactive bar in order, plus every other
					// inactive bar whose marker is within 15 pixels of it, so bars snapped
					// together fire on the same press.
					for (int i = 0; i < bars.Length; i++) {
						if (!bars[order[i]].active) {
							bars[order[i]].Activate();
							for (int j = 0; j < bars.Length; j++) {
								if (order[j] != order[i]) {
									if (!bars[order[j]].active) {
										if (Mathf.Abs(bars[order[j]].bar.Position.X - bars[order[i]].bar.Position.X) < 15f) {
											bars[order[j]].Activate();
										}
									}
								}
							}
							break;
						}
					}
				}
				yield return null;
			} while (Array.Exists(bars, x => IsInstanceValid(x)));
		}
		do {
			yield return null;
		} while (Array.Exists(fleeing.ToArray(), x => x?.done == false));
		fleeing.Clear();
		yield return null;
		if (enemies.Count == 0) {
			// When the last enemy is gone, a BattleMemory fight is marked won before EndBattle
			// runs with None.
			if (lastResult == EndState.BattleMemory) {
				BattleMemory.instance.won = true;
			}
			busy = Coroutine.Start(EndBattle(EndState.None));
			yield break;
		}
		yield return null;
		state = State.DoEnemy;
	}

	/// <summary>
	/// The enemies' turn: queued turns and support moves, the blurbs while the bullet board opens,
	/// then the board until its timer runs out.
	/// </summary>
	IEnumerator DoEnemy() {
		DWMenu.instance.battleText.Text = "";
		ResetEnemyHighlight();
		for (int i = 0; i < enemies.Count; i++) {
			if (enemies[i].nextTurn != null) {
				// nextTurn is cleared before the queued routine runs, so any new turn that routine
				// queues is kept for the next round.
				IEnumerator queued = enemies[i].nextTurn;
				enemies[i].nextTurn = null;
				yield return queued;
			}
		}
		activeBoard = null;
		lastBoard.Clear();
		// An enemy that qualifies for its special board uses it this turn instead of the usual pick.
		string special = AnySpecial();
		if (special != null) {
			activeBoard = GD.Load<PackedScene>($"res://Objects/BulletBoards/{special}.tscn").Instantiate<BulletBoards>();
			activeBoard.caller = specialCaller;
			specialCaller.internalFlags.Add("Special");
			specialWarning = false;
			lastAttack = activeBoard.Name;
			if (activeBoard.id?.Length > 0) {
				lastBoard.AddRange(activeBoard.id);
			}
		} else {
			List<object[]> possibleBoards = new(), ifNone = new();
			GetPossibleBoards(this, enemies, ref possibleBoards, ref ifNone, ref lastAttack, ref activeBoard, ref lastBoard);
		}
		// The board's conditions are found by matching its node Name against the caller's board
		// resources; with no caller nothing is found and no flags are set.
		BulletConds conds = activeBoard?.caller?.bulletBoards.FirstOrDefault(x => x.ResourceName == (string)activeBoard.Name);
		if (conds?.setInternal != null) {
			activeBoard.caller.internalFlags.UnionWith(conds.setInternal);
		}
		// Enemies that don't lead the attack lend their support moves first.
		foreach (Battlers enemy in enemies.ToArray()) {
			if (enemy == activeBoard?.caller) {
				continue;
			}
			foreach (SupportBulletBase behavior in enemy.entity.supportBehaviors.ToArray()) {
				if (behavior.hasSupport) {
					yield return behavior.DoSupport();
				}
			}
		}
		List<BattleBlurb> blurbs = new();
		foreach (Battlers enemy in enemies) {
			if (BattleBlurb.HasBlurb(enemy.id)) {
				blurbs.Add(DoBlurb(enemy, GetBlurb(enemy)));
			}
		}
		Vector2 boardPos = DWMenu.boardCenter;
		if (activeBoard != null) {
			boardPos += activeBoard.boardStartOffset;
			elementsCurrent.position = Vector2.Zero;
			Main.SetActive(DWMenu.instance.bulletBoardPivot, true);
			DWMenu.instance.bulletBoard.Visible = true;
		}
		// The board opens while the enemies speak; the attack waits for both.
		for (float time = 0; blurbs.Exists(x => IsInstanceValid(x) && !x.finished) || time < activeBoard?.growTime; time += Main.deltaTime) {
			if (activeBoard != null) {
				PlaceBoard(GlobalPosition + boardPos, activeBoard.boardSize * (time >= activeBoard.growTime ? 1 : time / activeBoard.growTime));
			}
			yield return null;
		}
		foreach (BattleBlurb blurb in blurbs) {
			blurb.QueueFree();
		}
		if (activeBoard == null) {
			// GetPossibleBoards found nothing and has moved on to EndTurn.
			EnemyTurnOver();
			yield break;
		}
		// growTime is kept here because the board node is freed before the closing animation.
		float growTime = activeBoard.growTime;
		PlaceBoard(GlobalPosition + boardPos, activeBoard.boardSize);
		if (activeBoard.special) {
			ZIndex = 900;
		}
		// Single-target boards pick one living member, or two for RandomTwo, unless a member has
		// drawn the enemies' focus.
		activeBoard.targeted = focusAtk > -1 ? [focusAtk] : Enumerable.Range(0, party.Count).Where(x => party[x].HP > 0).OrderBy(x => Guid.NewGuid()).Take(activeBoard.target == BulletBoards.Target.RandomTwo ? 2 : 1).ToArray();
		activeBoard.Position = boardPos;
		AddChild(activeBoard);
		if (!activeBoard.noReparent) {
			// Unless the board says otherwise, the soul moves under the battle node for the attack
			// and returns to DWMenu afterwards.
			soul.Reparent(this);
		}
		soul.GlobalPosition = activeBoard.GlobalPosition + activeBoard.soulStartOffset;
		soul.Visible = true;
		UpdateSoul(activeBoard.soulType);
		soulColor = DWMenu.instance.soul.SelfModulate;
		iFrames = 0;
		grazeCD = 0;
		// BulletBoardInput runs only while soulController.state is not zero, so setting it to 1
		// here enables movement and hits.
		soulController.state = 1;
		allowAttack = true;
		// The loop also ends early if the board frees itself. Each graze takes 2 off the timer.
		while (IsInstanceValid(activeBoard) && activeBoard.timer > 0) {
			activeBoard.timer -= Main.deltaTime;
			// Spent shots leave room for new ones.
			shots.RemoveAll(x => !IsInstanceValid(x));
			SoulPosition();
			DoGrazing();
			// A hit that ends the battle or the game hands over to that routine, and the turn stops.
			if (soulController.state != 0 && BulletBoardInput()) {
				state = State.Override;
				yield break;
			}
			yield return null;
		}
		allowAttack = false;
		if (IsInstanceValid(activeBoard)) {
			activeBoard.QueueFree();
		}
		// This undoes the ZIndex of 900 used by special boards.
		ZIndex = sort - 1000;
		soul.Visible = false;
		if (soul.GetParent() != DWMenu.instance) {
			soul.Reparent(DWMenu.instance);
		}
		grazing.Clear();
		DWMenu.instance.grazeIndicator.Modulate = Main.colorClear;
		// The box closes where patterns have left it.
		Vector2 boardSize = DWMenu.instance.bulletBoard.Size;
		Vector2 center = DWMenu.instance.bulletBoard.GlobalPosition + boardSize / 2;
		// The box shrinks linearly from its current size to zero over the same growTime it opened
		// with; with a growTime of 0 it vanishes at once.
		for (float time = 0; time < growTime; time += Main.deltaTime) {
			PlaceBoard(center, boardSize * (1 - time / growTime));
			yield return null;
		}
		DWMenu.instance.bulletBoard.Visible = false;
		UpdateSoul();
		state = State.EndTurn;
		EnemyTurnOver();
	}
	/// <summary>
	/// Sizes the board's box and centres it on center, in global coordinates.
	/// </summary>
	static void PlaceBoard(Vector2 center, Vector2 size) {
		DWMenu.instance.bulletBoard.Size = size;
		DWMenu.instance.bulletBoard.GlobalPosition = center - size / 2;
		BulletBoards.UpdateCenter();
	}
	/// <summary>
	/// Both ways out of DoEnemy end here: enemy animations, the EnemyTurnEnd signal, then EndOfTurn
	/// on every support behavior of every enemy.
	/// </summary>
	void EnemyTurnOver() {
		EnemyAnims();
		EmitSignal(SignalName.EnemyTurnEnd);
		foreach (Battlers enemy in enemies) {
			foreach (SupportBulletBase behavior in enemy.entity.supportBehaviors) {
				behavior.EmitSignal(SupportBulletBase.SignalName.EndOfTurn);
			}
		}
	}
	/// <summary>
	/// Picks the enemy's line for this turn: the board's forced blurb, its fixed order, then a
	/// weighted draw of the blurbs whose conditions hold, else its random list or any line, the last
	/// one said only if nothing else is left.
	/// </summary>
	int GetBlurb(Battlers enemy) {
		if (activeBoard?.forceBlurb > -1 && activeBoard.caller == enemy) {
			return activeBoard.forceBlurb;
		}
		// blurbCount advances on each use, so the fixed order is read one entry per turn until it
		// runs out.
		if (enemy.blurbOrder?.Length > enemy.blurbCount) {
			return enemy.blurbOrder[enemy.blurbCount++];
		}
		List<int> pool = new();
		for (int i = 0; i < enemy.blurbs?.Length; i++) {
			if (enemy.blurbs[i]?.Can(enemy) != true) {
				continue;
			}
			// The first qualifying blurb with an override index wins at once, and no draw takes
			// place.
			if (enemy.blurbs[i].overrideIndex > -1) {
				return enemy.blurbs[i].overrideIndex;
			}
			// A blurb with weight 3 is added three times. Next to a weight-1 blurb it is drawn
			// three times out of four, and weight 0 never enters the pool.
			for (int j = 0; j < enemy.blurbs[i].weight; j++) {
				pool.Add(i);
			}
		}
		if (pool.Count == 0) {
			// The fallback is the enemy's randomBlurbs if it has any, otherwise every index of its
			// text table.
			pool.AddRange(enemy.randomBlurbs?.Length > 0 ? enemy.randomBlurbs : Enumerable.Range(0, blurbText[enemy.id].Length));
		}
		// The last line is removed only if something else remains, so a pool holding just that
		// line still returns it.
		if (pool.Exists(x => x != enemy.lastBlurb)) {
			pool.RemoveAll(x => x == enemy.lastBlurb);
		}
		return pool[Main.RandomRange(0, pool.Count - 1)];
	}
	/// <summary>
	/// Closes the enemy turn: the fixed end-of-turn events, then the next turn.
	/// </summary>
	IEnumerator EndTurn() {
		// Dropped only now: the freed board's patterns still read it on its last frame.
		activeBoard = null;
		// Events started here may set busy, and AdvanceTurn waits until that routine is done.
		HardCodedEndOfTurnStuff();
		while (busy?.done == false) {
			yield return null;
		}
		yield return AdvanceTurn();
	}

	void ChangeTP(in int value) {
		// For example, TP 99 plus 3 gives 100, and any drop below zero stops at 0.
		TP = Mathf.Clamp(TP+value, 0, 100);
	}
	void Graze(Node other) {
		if (other.GetParentOrNull<IBullet>() is IBullet b) {
			// A bullet pays out once, no graze pays during iFrames, and grazeCD of 5 spaces out
			// the rewards. The first paid graze gives 3 TP plus extraTP, and later ones give 2
			// once grazed is set.
			if (iFrames <= 0 && !b.grazed && grazeCD <= 0f) {
				b.grazed = true;
				Audio.PlaySound("snd_graze.wav");
				ChangeTP((grazed ? 2 : 3) + extraTP);
				grazed = true;
				grazeCD = 5f;
				// Each paid graze shortens the attack by 2.
				activeBoard.timer -= 2f;
				DWMenu.instance.grazeIndicator.Modulate = Main.colorWhite;
				grazeTimer = soulSpeed;
				if (b.grazeMercy > 0 && b.caller != null) {
					Acts.AddSpare(b.caller.battleData, b.grazeMercy, true);
				}
			}
			// Every overlapping bullet is tracked, even when it pays nothing, so DoGrazing can
			// keep giving TP while the soul stays close.
			grazing.Add(other);
		}
	}
	void LeaveGraze(Node other) {
		grazing.Remove(other);
	}

	void DoGrazing() {
		if (grazeCD > 0) {
			grazeCD -= Main.deltaTime;
		}
		// While the soul stays near a bullet and has no iFrames, it earns 1 TP every soulSpeed of
		// time. The indicator eases toward colorTransparent while grazing and toward colorClear
		// otherwise, at rate damageRand per frame.
		if (grazing.Count > 0 && iFrames <= 0) {
			DWMenu.instance.grazeIndicator.Modulate = DWMenu.instance.grazeIndicator.Modulate.Lerp(Main.colorTransparent, damageRand);
			if (grazeTimer > 0) {
				grazeTimer -= Main.deltaTime;
			} else {
				grazeTimer = soulSpeed;
				ChangeTP(1);
			}
		} else {
			DWMenu.instance.grazeIndicator.Modulate = DWMenu.instance.grazeIndicator.Modulate.Lerp(Main.colorClear, damageRand);
		}
	}
	public BattleBlurb DoBlurb(Battlers enemy, int id) {
		if (!BattleBlurb.HasBlurb(enemy.id)) {
			return null;
		}
		// A set blurbOverride replaces the requested id outright.
		if (enemy.blurbOverride > -1) {
			id = enemy.blurbOverride;
		}
		BattleBlurb blurb = blurbPrefab.Instantiate<BattleBlurb>();
		blurb.caller = enemy;
		// Per-line data is used only when the enemy has more than one blurb entry and one exists
		// at id; otherwise the blurb gets a default BattleBlurbs.
		BattleBlurbs source = (enemy.blurbs?.Length > 1 && enemy.blurbs[id] != null ? enemy.blurbs[id] : null) ?? new();
		blurb.source = source;
		if (blurb.caller.entity.blurbPos != null) {
			blurb.caller.entity.blurbPos.AddChild(blurb);
		} else {
			AddChild(blurb);
		}
		blurb.SetText(id);
		// Recording the line lets GetBlurb avoid repeating it next turn.
		enemy.lastBlurb = id;
		return blurb;
	}
	/// <summary>
	/// The white afterimage that swells off a battler as it acts, after delay frames.
	/// </summary>
	public static IEnumerator ActEffect(Battlers target, int delay = 0) {
		if (delay > 0) {
			yield return Coroutine.Wait(delay);
		}
		yield return ActEffect(target.entity);
	}
	/// <summary>
	/// behind draws the afterimage under the entity instead of over it.
	/// </summary>
	public static IEnumerator ActEffect(Entity entity, bool behind = false) {
		Sprite2D sprite = entity.sprite;
		// The ghost copies the sprite's frame, region, flips and offset, and sits one Z step above
		// or below the entity.
		Sprite2D ghost = new() { Texture = sprite.Texture, Hframes = sprite.Hframes, Vframes = sprite.Vframes, Frame = sprite.Frame,
			RegionEnabled = sprite.RegionEnabled, RegionRect = sprite.RegionRect, FlipH = sprite.FlipH, FlipV = sprite.FlipV,
			Offset = sprite.Offset, Centered = sprite.Centered, SelfModulate = Main.colorGlow, ZAsRelative = false,
			ZIndex = entity.ZIndex + (behind ? -1 : 1) };
		current.AddChild(ghost);
		// The transform is set after AddChild so the global transform matches the sprite's.
		ghost.GlobalTransform = sprite.GlobalTransform;
		Vector2 scale = ghost.Scale;
		// Over 20 time units the ghost grows to twice its size and fades out; at time 10 it is 1.5
		// times as large and half faded.
		for (float time = 0, duration = 20; time < duration; time += Main.deltaTime) {
			ghost.Scale = scale * (1 + time / duration);
			ghost.Modulate = Main.colorWhite.Lerp(Main.colorClear, time / duration);
			yield return null;
		}
		ghost.QueueFree();
	}
	/// <summary>
	/// Turns the battle's soul into the parry (Dodge) soul; instant skips the spin, as on a retry.
	/// </summary>
	public static IEnumerator ParrySoulChangeAnim(bool instant) {
		current.defaultSoul = BulletBoards.SoulType.Dodge;
		yield return SoulChangeAnim(0, instant);
	}
	/// <summary>
	/// Shows the shooting soul that defaultSoul was set to, turning it to face up.
	/// </summary>
	public static IEnumerator ShootSoulChangeAnim() {
		yield return SoulChangeAnim(-90, false);
	}
	static IEnumerator SoulChangeAnim(float rotation, bool instant) {
		// The soul comes out of the leader while it changes.
		current.soul.GlobalPosition = current.party[0].entity.GlobalPosition + current.party[0].center;
		current.soul.Visible = true;
		if (!instant) {
			yield return current.SwitchSoulRotation(rotation);
		}
		current.UpdateSoul();
		current.soulColor = DWMenu.instance.soul.SelfModulate;
		current.soul.Visible = false;
	}
	/// <summary>
	/// Returns the first enemy, in list order, that has a special board and can use it. As a side
	/// effect it sets specialCaller, which DoEnemy reads.
	/// </summary>
	string AnySpecial() {
		for (int i = 0; i < enemies.Count; i++) {
			if (enemies[i].hasSpecial > -1) {
				if (enemies[i].CanSpecial()) {
					specialCaller = enemies[i];
					return enemies[i].bulletBoards[enemies[i].hasSpecial].ResourceName;
				}
			}
		}
		return null;
	}

	static public void GetPossibleBoards(object caller, in IList<Battlers> enemies, ref List<object[]> possible, ref List<object[]> ifNone, ref StringName lastAttack, ref BulletBoards activeBoard, ref List<int> lastBoard) {
		for (int i = 0; i < enemies.Count; i++) {
			if (!enemies[i].skipAttack) {
				for (int j = 0; j < enemies[i].bulletBoards.Length; j++) {
					// attackOverride picks a board even when its conditions fail.
					if (enemies[i].bulletBoards[j].CanDo(enemies[i]) || enemies[i].attackOverride == j) {
						// A weight of -1 marks a fallback that is used only when nothing else
						// qualifies.
						if (enemies[i].bulletBoards[j].weight == -1) {
							ifNone.Add(new object[] { enemies[i].bulletBoards[j].ResourceName, enemies[i] });
						} else {
							// Weight 50 or more, forceAttack or the override discards everything
							// gathered so far and stops this enemy's list. Enemies after it in the
							// list can still add their boards.
							if (enemies[i].bulletBoards[j].weight >= 50 || enemies[i].forceAttack || enemies[i].attackOverride == j) {
								possible.Clear();
								possible.Add(new object[] { enemies[i].bulletBoards[j].ResourceName, enemies[i] });
								break;
							}
							// A board with weight n appears n times, so its chance scales with its
							// weight.
							for (int k = 0; k < enemies[i].bulletBoards[j].weight; k++) {
								possible.Add(new object[] { enemies[i].bulletBoards[j].ResourceName, enemies[i] });
							}
						}
					}
				}
			}
		}
		// Drawing the previous attack again triggers a redraw, at most twice; the third draw is
		// kept even if it repeats.
		int rerollsLeft = 2;
		string attack = null;
		int rand = 0;
		while (true) {
			attack = null;
			rand = 0;
			if (possible.Count == 0) {
				if (ifNone.Count > 0) {
					rand = Main.RandomRange(0, ifNone.Count-1);
					attack = (string)ifNone[rand][0];
				}
				else if (caller is BattleDR bdr) {
					bdr.state = State.EndTurn;
				}
				break;
			} else {
				rand = Main.RandomRange(0, possible.Count-1);
				attack = (string)possible[rand][0];
				if ((StringName)attack == lastAttack && rerollsLeft > 0) {
					rerollsLeft--;
					continue;
				}
				break;
			}
		}
		if (attack != null) {
			activeBoard = GD.Load<PackedScene>($"res://Objects/BulletBoards/{attack}.tscn").Instantiate<BulletBoards>();
			// A fallback board gets no caller, so PlayerHurt averages the ATK of every enemy.
			if (possible.Count > 0) {
				activeBoard.caller = (Battlers)possible[rand][1];
			}
			lastAttack = activeBoard.Name;
			if (activeBoard.id != null && activeBoard.id.Length > 0) {
				lastBoard.AddRange(activeBoard.id);
			}
		}
	}
	void HardCodedEndOfTurnStuff() {
		for (int i = 0; i < enemies.Count; i++) {
			switch (enemies[i].id) {
				case Entity.IDs.CoffeeGuy: {
					// With fewer than three enemies, the summon starts on turns 3, 6, 9 and so on,
					// never on turn 0.
					if (enemies.Count < 3 && turn > 0 && turn % 3 == 0) {
						busy = Coroutine.Start(Acts.instance.JoeSummonMinion(enemies[i]));
					}
					break;
				}
				case Entity.IDs.DarkWorm: {
					// The pull runs only for a stunned worm; continue goes straight to the next
					// enemy.
					if (!enemies[i].internalFlags.Contains(stunned)) {
						continue;
					}
					busy = Coroutine.Start(Acts.instance.WormPull2(enemies[i]));
					break;
				}
				case Entity.IDs.LoudHonvicharov or Entity.IDs.QuietHonvicharov: {
					// A set save flag is used up instead of the Distract flag, so Distract lasts
					// through one more end of turn.
					if (SaveFile.HasFlag(SaveFile.Flags.HonvichDistracted)) {
						SaveFile.current.flags.Remove(SaveFile.Flags.HonvichDistracted);
					} else {
						enemies[i].internalFlags.Remove("Distract");
					}
					break;
				}
			}
		}
	}
	/// <summary>
	/// Keeps a trail of up to 200 past soul positions, newest first.
	/// </summary>
	void SoulPosition() {
		soulPos.Insert(0,soul.GlobalPosition);
		if (soulPos.Count > 200) {
			soulPos.RemoveAt(soulPos.Count-1);
		}
	}

	void ShootBullet() {
		// At most five shots exist at once; DoEnemy drops freed shots each frame.
		if (shootCD <= 0 && shots.Count < 5) {
			// Auto-fire shoots while Confirm is held, otherwise only on a fresh press.
			if ((!Settings.file.autoFire && Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm])) || (Settings.file.autoFire && Input.IsActionPressed(Main.keys[Main.Keybinds.Confirm]))) {
				shootCD = defaultShootCD;
				
				SoulBullet bullet;
				activeBoard.AddChild(bullet = soulBullet.Instantiate<SoulBullet>());
				// The shot flies along the soul's local Y axis and starts 3 units ahead of it.
				bullet.dir = soul.GlobalTransform.Y;
				bullet.GlobalPosition = soul.GlobalPosition + bullet.dir*3;
				bullet.GlobalRotationDegrees = soul.GlobalRotationDegrees + 90;
				shots.Add(bullet);
			}
		}
	}
	void DodgeInput() {
		// A dash is ready only after shootCD has run down to -30. It lasts 15 units with 15
		// iFrames, moving at 4.5 times soulSpeed along the last non-zero input.
		if (shootCD <= -30 && Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm])) {
			shootCD = 15f;
			iFrames = 15f;
			Audio.PlaySound(dodgeSound);
			lastSoulDir = (lastActualDir.Normalized())*soulSpeed*4.5f;
			DWMenu.instance.overlayCounter.Size = new Vector2(DWMenu.instance.overlayCounter.Size.X, 0f);
		}
	}
	bool BulletBoardInput() {
		if (shootCD > 0) {
			shootCD -= Main.deltaTime;
		}
		bool moveNormally = true;
		switch (currentMode) {
			case BulletBoards.SoulType.Shoot: {
				ShootBullet();
				break;
			}
			case BulletBoards.SoulType.Blue: {
				// The Blue soul only switches to grounded motion here and leaves its velocity as
				// it is.
				soul.MotionMode = CharacterBody2D.MotionModeEnum.Grounded;
				moveNormally = false;
				break;
			}
			case BulletBoards.SoulType.Dodge: {
				DodgeInput();
				if (shootCD > 0) {
					soul.Velocity = lastSoulDir;
					// The dash spins the soul once: at shootCD 7.5, time is 0.5 and the rotation
					// is 180 degrees.
					float time = 1-(shootCD/15f);
					soul.GlobalRotationDegrees = Mathf.Lerp(360, 0, time);
					moveNormally = false;
				} else {
					// After the dash, shootCD keeps falling to -30 and the overlay counter fills
					// toward boardSpeed; it is half full at -15.
					if (shootCD > -30) {
						shootCD -= Main.deltaTime;
						DWMenu.instance.overlayCounter.Size = new Vector2(DWMenu.instance.overlayCounter.Size.X, Mathf.Lerp(0, boardSpeed, Mathf.Abs(shootCD)/30f));
					}
					soul.GlobalRotationDegrees = 0f;
				}
				break;
			}
		}
		if (moveNormally) {
			lastSoulDir = Main.GetDirection(DiagonalMove.DownDir.None)*Main.deltaTime;
			if (lastSoulDir != Vector2.Zero) {
				lastActualDir = lastSoulDir;
			}
			soul.Velocity = lastSoulDir.Normalized()*soulSpeed;
			soul.MotionMode = CharacterBody2D.MotionModeEnum.Floating;
		}
		// Holding the key at index 5, or an active syrupMode, halves the speed; otherwise
		// speedMult applies.
		if (Input.IsActionPressed(Main.keys[5]) || syrupMode != null) {
			soul.Velocity *= 0.5f;
		} else {
			soul.Velocity *= speedMult;
		}
		soul.MoveAndSlide();
		DWMenu.instance.soulOutlineSprite.Visible = DWMenu.instance.soulOutlineCheck.GetCollisionCount() > 0;
		// During iFrames the soul flashes toward black, except mid-dash. Only the Dodge soul still
		// checks hits then, so parries and spiky bullets can register.
		if (iFrames > 0) {
			iFrames -= Main.deltaTime;
			if (currentMode != BulletBoards.SoulType.Dodge || shootCD <= 0) {
				DWMenu.instance.soul.SelfModulate = soulColor.Lerp(Main.colorBlack, Mathf.Abs(Mathf.Sin(Mathf.DegToRad(Time.GetTicksMsec()))));
			}
			if (currentMode == BulletBoards.SoulType.Dodge) {
				if (DWMenu.instance.soulHitbox.GetCollisionCount() > 0) {
					if (PlayerHurt()) {
						return true;
					}
				}
			}
		} else {
			DWMenu.instance.soul.SelfModulate = soulColor;
			if (DWMenu.instance.soulHitbox.GetCollisionCount() > 0) {
				if (PlayerHurt()) {
					return true;
				}
			}
		}
		DWMenu.instance.soulOutlineSprite.GlobalPosition = soul.GlobalPosition;
		return false;
	}

	public IEnumerator SwitchSoulRotation(float newRot, bool playPart = true, bool playSound = true) {
		// shootCD of 40 blocks shooting and dashing while the soul turns.
		shootCD = 40f;
		// Starting from the absolute rotation plus 360 makes the turn at least one full spin; from
		// 0 to -90 it covers 450 degrees.
		float startRot = Mathf.Abs(soul.RotationDegrees)+360;
		if (playSound) {
			Audio.PlaySound("snd_great_shine.ogg");
		}
		if (playPart) {
			Main.Particle("SoulPulseBig", soul.GlobalPosition, soul.ZIndex-1, current, false);
		}
		// Running one step past duration ensures the final frame lands exactly on newRot.
		for (float time = 0, duration = 40; time <= duration+1; time += Main.deltaTime) {
			soul.RotationDegrees = Mathf.Lerp(startRot, newRot, Mathf.SmoothStep(0, 1, Mathf.Min(time/duration, 1)));
			yield return null;
		}
	}

	bool PlayerHurt() {
		IBullet hit = null;
		// The first visible bullet among the colliders is taken. A collider with no parent, or one
		// of the soul's own shots, ends the check with no hit.
		for (int i = 0; i < DWMenu.instance.soulHitbox.GetCollisionCount(); i++) {
			if (IsInstanceValid(DWMenu.instance.soulHitbox.GetCollider(i))) {
				Node b = ((Node)DWMenu.instance.soulHitbox.GetCollider(i)).GetParent();
				if (b == null) {
					return false;
				}
				if (IsInstanceValid(b)) {
					if (b is IBullet ib && ib.Visible == true) {
						hit = ib;
						break;
					}
				}
				if (b is SoulBullet) {
					return false;
				}
			}
		}
		if (IsInstanceValid(hit)) {
			switch (hit.type) {
				// Blue bullets hurt only a moving soul and Orange bullets only a still one.
				case IBullet.Type.Blue: {
					if (soul.GetRealVelocity() == Vector2.Zero) {
						return false;
					}
					break;
				}
				case IBullet.Type.Orange: {
					if (soul.GetRealVelocity() != Vector2.Zero) {
						return false;
					}
					break;
				}
				case IBullet.Type.Pink: {
					// Dashing into a non-spiky Pink bullet parries it. It fires OnShot at most
					// once per 30 units of hitCD, gives 2 TP, grants 7.5 iFrames and sends the
					// soul back the way it came.
					if (currentMode == BulletBoards.SoulType.Dodge && shootCD > 0 && !hit.HasMeta(spikyTag)) {
						if (hit.hitCD <= 0f) {
							hit.hitCD = 30f;
							hit.EmitSignal(IBullet.SignalName.OnShot, soul, hit);
							iFrames = 15f/2f;
							shootCD = 15f/2f;
							Audio.PlaySound(parrySound);
							TP = Mathf.Clamp(TP+2,0,100);
							lastSoulDir = -lastSoulDir;
						}
						return false;
					}
					break;
				}
			}
		} else {
			return false;
		}
		// Spiky bullets go through iFrames.
		if (iFrames > 0 && !hit.HasMeta(spikyTag)) {
			return false;
		}
		// A shield absorbs any non-Green hit and is used up by it.
		if (shield != null && hit.type != IBullet.Type.Green) {
			CameraController.instance.shakeTime = 7f;
			shield?.Free();
			shield = null;
			iFrames = defaultIframe+Party.GetIframes();
			Audio.PlaySound("snd_ceroba_shield_impact.wav");
			return false;
		}
		float attack = 0f;
		// With no caller the enemies' attack is averaged. Each enemy's attack is clamped against
		// its own ATK before it is added.
		if (activeBoard.caller == null) {
			for (int i = 0; i < enemies.Count; i++) {
				float single = enemies[i].ATK;
				if (enemies[i].atkMod != null) {
					single += enemies[i].atkMod[1];
				}
				// For example, ATK 10 with a mod of 25 gives 35, which is clamped to 20. Two
				// unmodified enemies with ATK 10 and 6 average to 8.
				attack += Mathf.Clamp(single, enemies[i].ATK/2f, enemies[i].ATK*2);
			}
			attack /= enemies.Count;
		} else {
			attack += activeBoard.caller.ATK;
			if (activeBoard.caller.atkMod != null) {
				attack += activeBoard.caller.atkMod[1];
			}
			attack = Mathf.Clamp(attack, activeBoard.caller.ATK/2f, activeBoard.caller.ATK*2);
		}
		attack *= activeBoard.damageMult;
		List<int> targets = new();
		// Single and two-target boards hit one of the members chosen in DoEnemy.
		if (activeBoard.target == BulletBoards.Target.OnlyOne || activeBoard.target == BulletBoards.Target.RandomTwo) {
			targets.Add(activeBoard.targeted[GD.RandRange(0, activeBoard.targeted.Length-1)]);
		} else if (activeBoard.target == BulletBoards.Target.All) {
			for (int i = 0; i < party.Count; i++) {
				targets.Add(i);
			}
		} else if (activeBoard.target == BulletBoards.Target.RandomAll) {
			int rand;
			do {
				// Keeps drawing until it lands on a living member.
				rand = Main.RandomRange(0, party.Count-1);
			} while (party[rand].HP <= 0);
			targets.Add(rand);
		}
		bool hurt = false;
		for (int i = 0; i < targets.Count; i++) {
			if (party[targets[i]].HP > 0) {
				if (hit.type == IBullet.Type.Green) {
					if (hit.HasMeta("Heal")) {
						int heal = hit.GetMeta("Heal", default(Variant)).As<int>();
						party[targets[i]].Heal(heal);
					}
				} else {
					// Damage is attack, varied by up to plus or minus damageRand, minus DEF, kept
					// between 1 and 999. With attack 20 and DEF 5 it comes to 15, and guarding
					// turns that into 7.
					int damage = Mathf.RoundToInt(Mathf.Clamp((attack*(1+Main.RandomRange(-damageRand, damageRand))) - party[targets[i]].DEF, 1, 999));
					if (party[targets[i]].defMod != null) {
						damage = Mathf.Clamp(damage-(party[targets[i]].defMod[1]/2), 0, 999);
					}
					if (party[targets[i]].selectedAction?[0] == Battlers.ActionType.Guard) {
						// Half the damage is always the larger value, so a guarding member takes
						// damage/2, truncated.
						damage = (int)Mathf.Max(damage/2f, damage*0.2f);
					}
					if (party[targets[i]].HasElecDef() && hit.HasMeta(elecTag)) {
						damage /= 2;
					}
					bool endure = party[targets[i]].HasEndure() && party[targets[i]].HP > 1;
					party[targets[i]].HP -= damage;
					// Endure holds a member at 1 HP only if they were above 1 before the hit; a
					// cantKill board always clamps to 1.
					if (activeBoard.cantKill || endure) {
						party[targets[i]].HP = Mathf.Clamp(party[targets[i]].HP, 1, party[targets[i]].MAXHP);
						if (!activeBoard.cantKill && party[targets[i]].HP == 1) {
							ShowFloatingText(Texts.common[103], party[targets[i]].center+party[targets[i]].entity.GlobalPosition);
						}
					}
					if (party[targets[i]].HP <= 0) {
						// A knockout with no one left standing ends the fight: a BattleMemory
						// battle ends through EndBattle, anything else goes to game over. Either
						// way it returns true.
						if (Party.AlivePartyAmount() == 0) {
							Audio.PlaySound(hurtSound).Bus = "Reverb";
							if (lastResult == EndState.BattleMemory) {
								CameraController.Shake(30f, 2f);
								busy = Coroutine.Start(EndBattle(EndState.BattleMemory));
								activeBoard.QueueFree();
								soul.Visible = false;
								DWMenu.instance.bulletBoard.Visible = false;
								return true;
							} else {
								activeBoard.QueueFree();
								DWMenu.instance.grazeIndicator.Modulate = Main.colorClear;
								DWMenu.instance.letterBox[1].Reparent(DWMenu.instance, true);
								DWMenu.instance.letterBox[1].ZIndex = 0;
								DWMenu.instance.letterBox[1].Position = DWMenu.defaultLetterbox2Pos;
								Coroutine.Start(GameOver.DoGameOver(CameraController.GetViewportPoint(soul)));
								ProcessMode = ProcessModeEnum.Always;
								return true;
							}
						} else {
							// A downed member drops to minus half their MAXHP. An OnlyOne board
							// switches to RandomAll so later hits seek living members.
							party[targets[i]].HP = -party[targets[i]].MAXHP/2;
							ShowFloatingText(Texts.common[127], party[targets[i]].entity.GlobalPosition+new Vector2(-16,0), Main.colorRed);
							party[targets[i]].entity.currentAnim = Entity.Animations.KO;
							party[targets[i]].selectedAction = null;
							if (activeBoard.target == BulletBoards.Target.OnlyOne) {
								activeBoard.target = BulletBoards.Target.RandomAll;
							}
						}
					} else {
						ShowFloatingText(damage.ToString(), party[targets[i]].entity.GlobalPosition+new Vector2(-16,0), Main.colorWhite);
						party[targets[i]].entity.currentAnim = Entity.Animations.Hurt;
						Coroutine.Start(party[targets[i]].entity.DelayedAnim(30, party[targets[i]].selectedAction?[0] == Battlers.ActionType.Guard ? Entity.Animations.ShortArms : Entity.Animations.Hurt_2));
					}
					turnDamageTaken += damage;
					hurt = true;
				}
			}
		}
		if (hurt) {
			Audio.PlaySound(hurtSound);
			// Any damage sets iFrames, and enemies with hurtMercyFlag gain 35 spare.
			iFrames = defaultIframe+Party.GetIframes();
			DWMenu.instance.grazeIndicator.Modulate = Main.colorClear;
			CameraController.instance.shakeTime = 7f;
			lastHurt = hit;
			EmitSignal(SignalName.PlayerHurtSignal);
			for (int i = 0; i < enemies.Count; i++) {
				if (enemies[i].internalFlags.Contains(hurtMercyFlag)) {
					Acts.AddSpare(enemies[i], 35, true);
				}
			}
		}
		Party.UpdateHUD(true);
		hit.EmitSignal(IBullet.SignalName.OnHit, hit);
		return false;
	}

	public int HowManyOf(Entity.IDs id) {
		int count = 0;
		for (int i = 0; i < enemies.Count; i++) {
			if (enemies[i].id == id) {
				count++;
			}
		}
		return count;
	}

	public static Node2D NewBullet(in PackedScene type, Vector2 pos, Node2D parent = null, bool local = false) {
		// Without a parent the bullet goes under the active board. With no live board, null is
		// returned.
		if (parent == null && current != null && !IsInstanceValid(current.activeBoard)) {
			return null;
		}
		Node2D newBullet;
		if (parent == null) {
			current.activeBoard.AddChild(newBullet = type.Instantiate<Node2D>());
		} else {
			parent.AddChild(newBullet = type.Instantiate<Node2D>());
		}
		// The position is set after AddChild, so local places it relative to the parent and
		// otherwise it is placed in world space.
		if (local) {
			newBullet.Position = pos;
		} else {
			newBullet.GlobalPosition = pos;
		}
		newBullet.ProcessMode = ProcessModeEnum.Inherit;
		return newBullet;
	}
	public static Node2D NewBullet(in Node2D type, Vector2 pos, Node2D parent = null, bool local = false) {
		if (parent == null && !IsInstanceValid(current.activeBoard)) {
			return null;
		}
		Node2D newBullet;
		if (parent == null) {
			current.activeBoard.AddChild(newBullet = (Node2D)type.Duplicate());
		} else {
			parent.AddChild(newBullet = (Node2D)type.Duplicate());
		}
		if (local) {
			newBullet.Position = pos;
		} else {
			newBullet.GlobalPosition = pos;
		}
		// The copy is made visible, so a hidden template node still gives a visible bullet.
		newBullet.Visible = true;
		newBullet.ProcessMode = ProcessModeEnum.Inherit;
		return newBullet;
	}

	public static T NewBullet<T>(in PackedScene type, Vector2 pos, Node2D parent = null, bool local = false) where T : Node2D {
		// A scene whose root is not a T gives null.
		return NewBullet(type, pos, parent, local) as T;
	}
	/// <summary>
	/// As NewBullet, turned by offset radians.
	/// </summary>
	public static MoveAhead NewBullet(in PackedScene type, Vector2 pos, float offset, Node2D parent = null, bool local = false) {
		MoveAhead newBullet = NewBullet<MoveAhead>(type, pos, parent, local);
		if (newBullet != null) {
			// The offset is added to whatever rotation the scene already had.
			newBullet.Rotation += offset;
		}
		return newBullet;
	}

	public void SetMesOverride(int id) {
		overrideMes = id;
		skipMesOverride = true;
	}
}
