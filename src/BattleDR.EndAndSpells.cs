/*
 * Runs the battle from frame to frame and handles how it ends. _Process dispatches on state: it
 * picks the next actor, takes menu input while a member chooses, or starts the routine for the
 * current phase (spells, attack, enemy, end of turn). Each routine hands over by setting the next
 * state itself. DoSpells runs every member's chosen act, skill or item, then moves to DoAttack or
 * starts EndBattle. Static helpers reach the battle through current. KillAnim and Flee both go
 * through RemoveEnemy, which counts outcomes in resultAmts and adds prize money. EndBattle reads
 * those counts through GetLastResult, gives rewards and dialogue, and then FinalizeBattle returns
 * the party to the overworld, clears current and frees the node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;

public partial class BattleDR : Node2D
{
	/// <summary>
	/// Each press of the key in Main.keys[6] cycles checkingStats through 1, 2 and back to 0. At 1
	/// the box lists the party and at 2 the enemies, one battler per line. At 0 UpdateMenu restores
	/// the normal menu.
	/// </summary>
	private void CheckStats()
	{
		if (Input.IsActionJustPressed(Main.keys[6]))
		{
			Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
			checkingStats++;
			if (checkingStats > 2)
			{
				checkingStats = 0;
			}
			if (checkingStats > 0)
			{
				List<Battlers> battlers = ((checkingStats != 1) ? enemies : party);
				StringBuilder stringBuilder = new StringBuilder();
				for (int i = 0; i < battlers.Count; i++)
				{
					stringBuilder.Append("* " + battlers[i].name + "   ");
					bool hasModifier = false;
					// The null-conditional makes a null atkMod compare as false. Index 0 holds the
					// turns left and index 1 the value, and a modifier shows only while turns are
					// above zero.
					if (battlers[i].atkMod?[0] > 0)
					{
						stringBuilder.Append("[color=#ca3a3aff]" + Texts.common[198].Replace("@VAR@", battlers[i].atkMod[1].ToString()).Replace("@TURNS@", battlers[i].atkMod[0].ToString()) + "[/color]   ");
						hasModifier = true;
					}
					if (battlers[i].defMod?[0] > 0)
					{
						stringBuilder.Append("[color=#535bd6ff]" + Texts.common[199].Replace("@VAR@", battlers[i].defMod[1].ToString()).Replace("@TURNS@", battlers[i].defMod[0].ToString()) + "[/color]   ");
						hasModifier = true;
					}
					// A battler with neither modifier active gets the grey text instead, so every
					// line shows something after the name.
					if (!hasModifier)
					{
						stringBuilder.Append("[color=#555555]" + Texts.common[197] + "[/color]");
					}
					stringBuilder.Append('\n');
				}
				DWMenu.instance.battleText.Text = stringBuilder.ToString();
				DWMenu.instance.battleText.VisibleRatio = 99f;
			}
			else
			{
				UpdateMenu();
			}
		}
	}

	/// <summary>
	/// Looks through the enemy's support behaviours for a HonvichBehavior. If one is found, it
	/// stores either the defeat act or its flee routine in busy and returns true. It returns false
	/// when there is none, so the caller can fall back to normal handling.
	/// </summary>
	private bool HonvichDefeat(int id = 0, bool defeat = false)
	{
		foreach (SupportBulletBase supportBehavior in enemies[id].entity.supportBehaviors)
		{
			if (supportBehavior is HonvichBehavior honvichBehavior)
			{
				if (defeat)
				{
					busy = Coroutine.Start(Acts.instance.Honvich1Defeat(enemies[id]));
				}
				else
				{
					busy = Coroutine.Start(honvichBehavior.Flee());
				}
				return true;
			}
		}
		return false;
	}

	public override void _PhysicsProcess(double delta)
	{
		// Called once per physics frame, so the displayed TP moves one point per frame toward TP.
		// Mod 1 also rewrites the number text.
		UpdateTP(ref DWMenu.instance.tpVar, in TP, in tpPreview, 1);
		UpdateDiag();
	}

	/// <summary>
	/// Moves the battle on by state: the next member's choice, the menus while one chooses, and the
	/// acts, the attacks, the enemies' turn and the turn's end as routines, one after the other.
	/// </summary>
	public override void _Process(double delta)
	{
		if (inputCD > 0f)
		{
			inputCD -= Main.deltaTime;
		}
		// Nothing moves before the intro is over or once the battle ends.
		if (!started || isEnding)
		{
			return;
		}
		bool choosing = state is State.PlayerTurn or State.SelectTarget or State.SelectAct or State.SelectSkill or State.SelectItem;
		bool talking = diag?.Count > 0;
		// Passing -1 hides the commands whenever nobody is choosing or dialogue is still queued.
		Party.ShowBattleCommands(choosing && !talking ? currentActor : -1);
		// An event or a text box holds the turn until it is done.
		if (busy?.done == false || events?.done == false || TextSystem.instance.Visible)
		{
			return;
		}
		switch (state)
		{
			case State.Next:
				NextActor();
				break;
			case State.DoSpells:
			case State.DoAttack:
			case State.DoEnemy:
			case State.EndTurn:
				// The phase state stays the same while its routine runs. Without this check a
				// fresh copy of the routine would start every frame.
				if (action?.done == false)
				{
					break;
				}
				// An event that cleared the field mid-turn leaves the phases nothing to do.
				if (forceEnd)
				{
					busy = Coroutine.Start(EndBattle());
					break;
				}
				// For example, with state DoSpells and no action, DoSpells starts. When it
				// finishes it has set DoAttack, so the next frame starts DoAttack.
				action = Coroutine.Start(state switch
				{
					State.DoSpells => DoSpells(),
					State.DoAttack => DoAttack(),
					State.DoEnemy => DoEnemy(),
					_ => EndTurn()
				});
				break;
			default:
				// inputCD is counted down at the top of this method, so menu input waits until the
				// cooldown runs out.
				if (choosing && !talking && inputCD <= 0f)
				{
					MenuInput();
				}
				break;
		}
	}

	public void ActionHasEnded()
	{
		EmitSignal(SignalName.ActionHasEndedSignal);
	}

	/// <summary>
	/// Returns true only while a battle exists and is in one of the four phase states, DoSpells,
	/// DoAttack, DoEnemy or EndTurn, and false when there is no battle.
	/// </summary>
	public static bool DoingAction()
	{
		if (current != null)
		{
			if (current.state != State.DoSpells && current.state != State.DoAttack && current.state != State.DoEnemy)
			{
				return current.state == State.EndTurn;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Goes back from target selection to the command menu. The cursor returns to selectedLast and
	/// the actor's pending action is cleared.
	/// </summary>
	private void CancelEnemySelect()
	{
		state = State.PlayerTurn;
		option = selectedLast;
		maxOption = 5;
		allBattlers[currentActor].selectedAction = null;
		ResetEnemyHighlight();
		UpdateMenu();
	}

	/// <summary>
	/// Builds BBCode with one image tag per segment. A segment is filled when its index is below
	/// amt times segments. For example, amt 0.5 with 15 segments gives 7.5, so indices 0 to 7 are
	/// filled (8 segments) and 7 stay empty.
	/// </summary>
	public static string GetTextBar(float amt, Color? color = null, float segments = 15f)
	{
		Color fill = color ?? new Color(0f, 1f, 0f);
		string fillHex = fill.ToHtml(false);
		string emptyHex = "#870900";
		amt *= segments;
		StringBuilder stringBuilder = new StringBuilder();
		for (int i = 0; i < segments; i++)
		{
			stringBuilder.Append("[img color=" + ((i < amt) ? fillHex : emptyHex) + "]res://Sprites/Menus/Menu Sprites/HPBar3.tres[/img]");
		}
		return stringBuilder.ToString();
	}

	private int[] GetPossibleActs(int id = -1)
	{
		if (id == -1)
		{
			id = currentActor;
		}
		// CanUseAct checks against currentActor, whatever id is passed here.
		List<int> possible = new List<int>();
		for (int i = 0; i < party[id].acts.Count; i++)
		{
			if (CanUseAct(party[id].acts[i]))
			{
				possible.Add((int)party[id].acts[i]);
			}
		}
		// In a battle memory where lastActor is empty, id 64 is added.
		if (lastResult == EndState.BattleMemory && lastActor.Count == 0)
		{
			possible.Add(64);
		}
		// For the member with internalID 0, id 5 is added when Kanako is a member and
		// Party.party[1] has the FluffyBand equipped. Entries of -2 are removed only in this
		// branch.
		if (party[id].internalID == 0)
		{
			List<Party.IDs> ids = new List<Party.IDs>(1) { Party.IDs.Kanako };
			if (Party.HasMembers(ids, true) && Party.party[1].HasEquip(new Items.IDs[] { Items.IDs.FluffyBand }) > 0)
			{
				possible.Add(5);
			}
			possible.RemoveAll((int x) => x == -2);
		}
		return possible.ToArray();
	}

	/// <summary>
	/// Returns true at once for a skill marked always. Otherwise it returns false at the first
	/// requirement that fails: equipment, an all-member act needing more than one member with all
	/// alive, needed and limiting save flags, internal temp flags, needed members, enemy
	/// conditions, and finally the exclude list.
	/// </summary>
	private bool CanUseAct(Acts.IDs id)
	{
		if (Texts.skills[id].always)
		{
			return true;
		}
		if (Texts.skills[id].needEquip?.Count > 0 && party[currentActor].HasEquip(Texts.skills[id].needEquip.ToArray()) == 0)
		{
			return false;
		}
		if (Texts.skills[id].neededMembers?[0] == Party.IDs.ALL && (party.Count == 1 || Party.AlivePartyAmount() < party.Count))
		{
			return false;
		}
		if (Texts.skills[id].needFlags == null || SaveFile.HasFlags(Texts.skills[id].needFlags))
		{
			if (Texts.skills[id].limitFlags == null || !SaveFile.HasFlags(Texts.skills[id].limitFlags))
			{
				if (Texts.skills[id].needInternal == null || Texts.skills[id].needInternal.Count == 0 || Texts.skills[id].needInternal.All(tempFlags.Contains))
				{
					// limitInternal blocks the act only when every one of its flags is in
					// tempFlags; a partial match still allows it.
					if (Texts.skills[id].limitInternal == null || Texts.skills[id].limitInternal.Count == 0 || !Texts.skills[id].limitInternal.All(tempFlags.Contains))
					{
						if (Texts.skills[id].neededMembers == null || Party.HasMembers(Texts.skills[id].neededMembers, true))
						{
							// onlyOnExecutable needs at least one enemy that is an outlaw.
							// spAction needs an enemy with more than one partyAction entry or any
							// acts.
							if ((!Texts.skills[id].onlyOnExecutable || enemies.FirstOrDefault((Battlers x) => x.isOutlaw) != null) && (!Texts.skills[id].spAction || enemies.FirstOrDefault((Battlers x) => x.partyAction.Count > 1 || x.acts.Count > 0) != null))
							{
								if (Texts.skills[id].exclude != null && Texts.skills[id].exclude.Count != 0)
								{
									return !Texts.skills[id].exclude.Contains((Party.IDs)party[currentActor].internalID);
								}
								return true;
							}
						}
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Each resultAmts entry pairs an EndState with a count. The entries are sorted by count,
	/// highest first, and the state of the first is returned. For example, Spared 2 and Defeated 3
	/// give Defeated. The LINQ sort is stable, so a tie keeps the earlier entry.
	/// </summary>
	public EndState GetLastResult()
	{
		return (EndState)(from x in resultAmts
			orderby x[1] descending
			select x).ToArray()[0][0];
	}

	public IEnumerator EndBattle(EndState endState = EndState.None)
	{
		// A second call while the battle is ending leaves straight away, so rewards are given only
		// once.
		if (isEnding)
		{
			yield break;
		}
		if (action?.done == false)
		{
			Coroutine.Stop(action);
		}
		isEnding = true;
		shield?.Free();
		shield = null;
		soul.RotationDegrees = 0f;
		reloadStats = null;
		// Override matches no case in _Process, and _Process also returns early while isEnding is
		// set.
		state = State.Override;
		Vector2[] startPositions = new Vector2[party.Count];
		if (SaveFile.current.values[SaveFile.hugAmt] > 0)
		{
			SaveFile.current.values[SaveFile.hugAmt]--;
		}
		for (int j = 0; j < party.Count; j++)
		{
			startPositions[j] = party[j].entity.GlobalPosition;
			// Knocked-out members are set back to 1 HP before leaving the battle.
			if (party[j].HP <= 0)
			{
				party[j].HP = 1;
			}
			party[j].entity.currentAnim = Entity.Animations.BattleEnd;
			party[j].entity.direction = Entity.Direction.West;
		}
		DWMenu.instance.soulGrazebox.AreaEntered -= Graze;
		DWMenu.instance.soulGrazebox.AreaExited -= LeaveGraze;
		// A battle memory hands the whole ending to Acts.EndBattleMem and skips rewards and
		// FinalizeBattle.
		if (lastResult == EndState.BattleMemory)
		{
			busy = Coroutine.Start(Acts.instance.EndBattleMem());
			yield break;
		}
		if (lastResult != EndState.Special)
		{
			lastResult = GetLastResult();
		}
		// A Special result ends without rewards or FinalizeBattle. An explicit endState replaces
		// lastResult here.
		if (lastResult == EndState.Special)
		{
			if (endState != EndState.None)
			{
				lastResult = endState;
			}
			started = false;
			doBG = false;
			DWMenu.instance.showHP = 0f;
			Audio.ChangeMusic(null, 5f);
			yield break;
		}
		// Prize money is scaled by TP from 1 to 1.5, halved and floored. For example, 100 money at
		// TP 50 gives 100 times 1.25 over 2, which is 62.5, so 62. At TP 100 it gives 75.
		prizeM = Mathf.FloorToInt(prizeM * Mathf.Lerp(1f, 1.5f, TP / 100f) / 2f);
		// A NoMoney caller whose flag is already set pays nothing.
		if (caller != null && caller.respawnType == Enemy.Respawn.NoMoney && SaveFile.HasFlag(caller.flag))
		{
			prizeM = 0;
		}
		// An execution increments values[7] and gives every active member AddBonus(increaseLV:
		// false, 5, 10, 5). Stats and the HUD are then refreshed.
		if (lastResult == EndState.Executed)
		{
			Audio.PlaySound("snd_dtrans_lw.ogg", 1f, 1.1f);
			DoDiag(new string[1] { Texts.common[129].Replace("@", "\n") });
			SaveFile.current.values[7]++;
			for (int k = 0; k < SaveFile.current.activeParty.Count; k++)
			{
				Party.party[SaveFile.current.activeParty[k]].AddBonus(increaseLV: false, 5, 10, 5);
			}
			Party.UpdateStats();
			Party.UpdateHUD(resetPos: true);
		}
		else
		{
			DoDiag(new string[1] { Texts.common[128].Replace("@", "\n").Replace("[EXP]", prizeE.ToString()).Replace("[MONEY]", prizeM.ToString()) });
		}
		SaveFile.AddMoney(prizeM);
		// Music change and finalizing wait until the dialogue queue is empty.
		while (diag.Count > 0)
		{
			yield return null;
		}
		Audio.ChangeMusic(owMusic, 0.5f);
		started = false;
		doBG = false;
		Coroutine c = Coroutine.Start(FinalizeBattle(startPositions));
		while (!c.done)
		{
			yield return null;
		}
	}

	/// <summary>
	/// Can be called directly; with no start positions, it takes the party's current positions.
	/// Over 20 units of Main.deltaTime each member slides from its battle spot to its overworld
	/// entity and the backgrounds fade. It then restores the room, flags and frees the caller,
	/// emits the end signals and frees this node.
	/// </summary>
	public IEnumerator FinalizeBattle(Vector2[] startPositions = null, bool instant = false)
	{
		if (action?.done == false)
		{
			Coroutine.Stop(action);
		}
		isEnding = true;
		DWMenu.instance.soulOverlay.Modulate = Main.colorClear;
		DWMenu.instance.grazeIndicator.Modulate = Main.colorClear;
		if (current.soul.GetParent() != DWMenu.instance)
		{
			current.soul.Reparent(DWMenu.instance);
		}
		// lastTurns records the turn counter plus one.
		lastTurns = current.turn + 1;
		for (int j = 0; j < toDelete.Count; j++)
		{
			if (IsInstanceValid(toDelete[j]))
			{
				toDelete[j].QueueFree();
			}
		}
		if (startPositions == null)
		{
			startPositions = new Vector2[party.Count];
			for (int k = 0; k < party.Count; k++)
			{
				startPositions[k] = party[k].entity.GlobalPosition;
			}
		}
		for (int l = 0; l < party.Count; l++)
		{
			if (party[l].HP <= 0)
			{
				party[l].HP = 1;
			}
		}
		if (!instant)
		{
			for (float i = 0f; i < 20f; i += Main.deltaTime)
			{
				for (int j = 0; j < party.Count; j++)
				{
					party[j].entity.doTrail = true;
					party[j].entity.GlobalPosition = startPositions[j].Lerp(party[j].oEntity.GlobalPosition, i / 20f);
				}
				// Each step lerps from the colour already faded the step before, so the fade eases
				// out rather than running linearly.
				DWMenu.instance.battleBG.Modulate = DWMenu.instance.battleBG.Modulate.Lerp(Main.colorClear, i / 20f);
				if (customBG != null)
				{
					customBG.Modulate = customBG.Modulate.Lerp(Main.colorClear, i / 20f);
				}
				yield return null;
			}
		}
		else
		{
			// An instant finish clears the background but leaves the party entities where they
			// are.
			DWMenu.instance.battleBG.Modulate = Main.colorClear;
		}
		customBG?.QueueFree();
		Room.UpdateEntityList();
		foreach (Entity item in Room.current.entities)
		{
			Main.SetActive(item, true);
		}
		for (int l = 0; l < party.Count; l++)
		{
			Main.SetActive(party[l].oEntity, true);
			DWMenu.instance.partyHUDs[l].battleStuff.Visible = false;
		}
		Room.current.ProcessMode = ProcessModeEnum.Inherit;
		Room.current.ZIndex = 0;
		DWMenu.instance.showHP = 0f;
		Player.instance.canInput = Main.inEvent == null || Main.inEvent.done;
		DWMenu.instance.battleCover.Visible = false;
		if (caller != null)
		{
			// The caller's flag is set even when its node is no longer valid; only the free call
			// is guarded.
			SaveFile.AddFlag(caller.flag);
			if (IsInstanceValid(caller))
			{
				caller.QueueFree();
			}
		}
		// Each such battle while Kanako follows raises the counter. Once it goes above 10,
		// kanakoAngry rises a single time, and KanaAngryFromBattle stops any repeat.
		if (lastPotentialEndState == EndState.Defeated && SaveFile.HasFlag(SaveFile.Flags.KanakoFollowing))
		{
			SaveFile.current.values[SaveFile.kanakoViolentBattles]++;
			if (!SaveFile.HasFlag(SaveFile.Flags.KanaAngryFromBattle) && SaveFile.current.values[SaveFile.kanakoViolentBattles] > 10)
			{
				SaveFile.current.values[SaveFile.kanakoAngry]++;
				SaveFile.AddFlag(SaveFile.Flags.KanaAngryFromBattle);
			}
		}
		DWMenu.instance.battleBG.Modulate = Main.colorClear;
		Party.StopMoving(idleAnim: true);
		current.EmitSignal(SignalName.BattleHasEnded);
		Main.instance.EmitSignal(Main.SignalName.BattleConcluded);
		// After this, static helpers such as DoingAction and CanDoBullet see no battle.
		current = null;
		reloadStats = null;
		GameOver.repeatable = false;
		Room.UpdateWaterBulletUI();
		QueueFree();
		GC.Collect();
	}

	/// <summary>
	/// Waits startDelay, then shakes the entity, tints it red and drives the dissolve progress from
	/// 0 to 1 over 120 units before hiding it. The material is duplicated so that changing its
	/// parameter leaves the loaded resource alone.
	/// </summary>
	public static IEnumerator KillAnim(Entity entity, float startDelay = 0f)
	{
		if (startDelay > 0f)
		{
			float i = 0f;
			while (i < startDelay)
			{
				yield return null;
				i += Main.deltaTime;
			}
		}
		entity.Shake(99999f, 1f);
		Audio.PlaySound("snd_vaporized.wav", 1f, 0.8f);
		entity.Modulate = Main.colorRed;
		entity.sprite.Material = (Material)GD.Load<Material>("res://Materials/Dissolve.tres").Duplicate();
		StringName propertyName = new StringName("shader_parameter/progress");
		for (float i = 0f; i < 120f; i += Main.deltaTime)
		{
			entity.sprite.Material.Set(propertyName, Mathf.Lerp(0f, 1f, i / 120f));
			yield return null;
		}
		entity.Visible = false;
	}

	public static IEnumerator KillAnim(Battlers target, float startDelay = 0f)
	{
		target.fleeing = true;
		// The enemy is removed and counted as Executed only after the animation has finished.
		Coroutine anim = Coroutine.Start(KillAnim(target.entity, startDelay));
		while (!anim.done)
		{
			yield return null;
		}
		RemoveEnemy(target, EndState.Executed);
		target.Delete();
		yield return null;
	}

	/// <summary>
	/// Enemies marked dontFlee skip the animation and are not deleted, but are still removed and
	/// counted as Defeated.
	/// </summary>
	public static IEnumerator Flee(Battlers target, float startDelay = 30f)
	{
		target.fleeing = true;
		if (!target.dontFlee)
		{
			yield return target.entity.FleeAnim(startDelay);
		}
		RemoveEnemy(target, EndState.Defeated);
		if (!target.dontFlee)
		{
			target.Delete();
		}
		yield return null;
	}

	/// <summary>
	/// Returns true only while the active board is valid, in the tree and past a timer of 1. The
	/// entity must not be the board's caller unless ignoreActive is set.
	/// </summary>
	public static bool CanDoBullet(Entity entity, bool ignoreActive = false)
	{
		if (current != null && IsInstanceValid(current.activeBoard))
		{
			Entity boardCaller = current?.activeBoard?.caller?.entity;
			if (ignoreActive || boardCaller != entity)
			{
				if (current.activeBoard?.timer > 1f)
				{
					if (current?.activeBoard.IsInsideTree() ?? false)
					{
						return true;
					}
					return false;
				}
			}
		}
		return false;
	}

	public static void RemoveEnemy(Battlers target, EndState defeatType)
	{
		// The entity is only queued here; FinalizeBattle frees it later, and until then its
		// processing is disabled.
		current.toDelete.Add(target.entity);
		int removedIndex = current.enemies.IndexOf(target);
		current.enemies.Remove(target);
		current.allBattlers.Remove(target);
		target.entity.ProcessMode = ProcessModeEnum.Disabled;
		current.ResetEnemyPosID();
		for (int i = 0; i < current.party.Count; i++)
		{
			// For example, with enemies A, B and C and B removed from index 1, a selection of 2
			// becomes 1 (C) and a selection of 1 becomes 0 (A). A selection of 0 is not touched.
			if (current.party[i].selectedAction?.Length > 1 && !current.UseOnParty(i) && current.party[i].selectedAction[1] >= removedIndex)
			{
				// Removing an enemy shifts later enemies down one index, so each enemy-targeted
				// selection at or after the removed enemy is moved back by one and clamped into
				// 0..enemies.Count-1, or to 0 once no enemies remain.
				current.party[i].selectedAction[1] = Mathf.Clamp(current.party[i].selectedAction[1] - 1, 0, Mathf.Max(0, current.enemies.Count - 1));
			}
		}
		// Outcomes are counted only outside battle memory, for enemies without dontCount, and when
		// there is no caller, the caller does not respawn, or it is a NoMoney caller not yet
		// flagged.
		if (lastResult != EndState.BattleMemory && !target.dontCount && (current.caller == null || current.caller.respawnType == Enemy.Respawn.No || (current.caller.respawnType == Enemy.Respawn.NoMoney && !SaveFile.HasFlag(current.caller.flag))))
		{
			current.resultAmts[(int)defeatType][1]++;
			switch (defeatType)
			{
			case EndState.Executed:
				SaveFile.current.values[3]++;
				break;
			case EndState.Spared:
				SaveFile.current.values[SaveFile.sparedTotal]++;
				// For example, MONEY 30 with sparedTotal 25 adds 30 + 20 = 50. EndBattle scales
				// the total afterward.
				current.prizeM += target.MONEY + Mathf.Min(SaveFile.current.values[SaveFile.sparedTotal], 20);
				lastSpare++;
				break;
			case EndState.Defeated:
				SaveFile.current.values[SaveFile.defeatedTotal]++;
				// For example, MONEY 30 with defeatedTotal 10 adds 45 + 10 = 55.
				current.prizeM += Mathf.RoundToInt(target.MONEY * 1.5f) + Mathf.Min(SaveFile.current.values[SaveFile.defeatedTotal], 50);
				lastDefeat++;
				break;
			case EndState.Apprehended:
				// An id goes into the apprehended list only once, and never for outlaws or enemies
				// marked dontAddToApprehend.
				if (!target.dontAddToApprehend && !target.isOutlaw && !SaveFile.current.apprehended.Contains(target.entity.id))
				{
					SaveFile.current.apprehended.Add(target.entity.id);
				}
				SaveFile.current.values[4]++;
				// For example, MONEY 30 gives 22.5, rounded up to 23.
				current.prizeM += Mathf.CeilToInt(target.MONEY * 0.75f);
				lastCapture++;
				break;
			}
		}
	}

	/// <summary>
	/// Current resolves to defaultSoul. The hollow texture is used in hard mode unless Kanako
	/// leads. Each mode sets rotation, tint and overlay; String changes only the overlay. The
	/// chosen mode is stored in currentMode.
	/// </summary>
	public void UpdateSoul(BulletBoards.SoulType mode = BulletBoards.SoulType.Current)
	{
		bool kanakoLeading = SaveFile.HasFlag(SaveFile.Flags.KanakoLeading);
		DWMenu.instance.soulOutlineSprite.FlipV = DWMenu.instance.soul.FlipV;
		if (mode == BulletBoards.SoulType.Current)
		{
			mode = defaultSoul;
		}
		DWMenu.instance.soul.Texture = ((!kanakoLeading && SaveFile.HasFlag(SaveFile.Flags.HardMode)) ? DWMenu.soulHollowTex : DWMenu.soulTex);
		switch (mode)
		{
		case BulletBoards.SoulType.Blue:
			soul.RotationDegrees = 0f;
			DWMenu.instance.soul.SelfModulate = Main.colorYellow;
			DWMenu.instance.soulOverlay.Modulate = Main.colorBlue;
			break;
		case BulletBoards.SoulType.Yellow:
			soul.RotationDegrees = 0f;
			DWMenu.instance.soul.SelfModulate = (kanakoLeading ? Main.colorWhite : Main.colorYellow);
			DWMenu.instance.soulOverlay.Modulate = Main.colorClear;
			break;
		case BulletBoards.SoulType.Shoot:
			soul.RotationDegrees = -90f;
			DWMenu.instance.soul.SelfModulate = (kanakoLeading ? Main.colorWhite : Main.colorYellow);
			DWMenu.instance.soulOverlay.Modulate = Main.colorClear;
			break;
		case BulletBoards.SoulType.Dodge:
			soul.RotationDegrees = 0f;
			DWMenu.instance.soulOverlay.Modulate = Main.instance.partyColors[1];
			DWMenu.instance.overlayCounter.Size = new Vector2(DWMenu.instance.overlayCounter.Size.X, 20f);
			shootCD = -30f;
			break;
		case BulletBoards.SoulType.String:
			DWMenu.instance.soulOverlay.Modulate = Main.colorClear;
			break;
		}
		currentMode = mode;
	}

	/// <summary>
	/// Moves internalValue one step toward amt per call, so repeated calls animate the bar. Fill is
	/// internalValue over 100.
	/// </summary>
	public static void UpdateTP(ref int internalValue, in int amt, in int preview, int mod = 0)
	{
		if (internalValue != amt)
		{
			if (internalValue > amt)
			{
				internalValue--;
			}
			else
			{
				internalValue++;
			}
		}
		float fill = internalValue / 100f;
		DWMenu.instance.tpBar[1].Scale = new Vector2(1f, fill);
		DWMenu.instance.tpBar[2].Visible = internalValue > 2f;
		// The marker runs from 98 at empty to -98 at full. For example, fill 0.5 puts it at 0.
		DWMenu.instance.tpBar[2].Position = new Vector2(0f, Mathf.Lerp(98f, -98f, fill));
		// Preview is clamped to the TP held, then to 0.01 to 1. For example, amt 40 with preview
		// 60 gives 0.4.
		DWMenu.instance.tpBar[2].Scale = new Vector2(1f, Mathf.Clamp(Mathf.Clamp(preview, 0, amt) / 100f, 0.01f, 1f));
		if (amt >= 100)
		{
			DWMenu.instance.tpBar[1].Modulate = DWMenu.instance.TPColors[2];
		}
		else
		{
			DWMenu.instance.tpBar[1].Modulate = DWMenu.instance.TPColors[1];
		}
		if (preview > 0)
		{
			DWMenu.instance.tpBar[2].Modulate = DWMenu.instance.TPColors[0].Lerp(Main.colorWhite, Mathf.Abs(Common.SinOverTime(0.35f)));
		}
		else
		{
			DWMenu.instance.tpBar[2].Modulate = DWMenu.instance.TPColors[0];
		}
		// Only mod 1 writes the text, showing MAX once TP reaches 100.
		if (mod == 1)
		{
			if (amt >= 100)
			{
				DWMenu.instance.tpText.Text = "[color=yellow] M\n  A\n   X";
			}
			else
			{
				DWMenu.instance.tpText.Text = " " + internalValue.ToString() + "\n %";
			}
		}
	}

	/// <summary>
	/// selectedAction holds the kind at index 0, the target at index 1 and the act or item id at
	/// index 2. Kind 3 (items) always counts as targeting the party. Other kinds use the skill's
	/// useOnParty, and a missing or short array gives false.
	/// </summary>
	private bool UseOnParty(int i)
	{
		if (party[i].selectedAction == null || party[i].selectedAction.Length < 3)
		{
			return false;
		}
		if (party[i].selectedAction[0] != 3)
		{
			return Texts.skills[(Acts.IDs)party[i].selectedAction[2]].useOnParty;
		}
		return true;
	}

	private IEnumerator DoSpells()
	{
		CursorVisibility(state: false);
		// Members act in party order. Only kinds 1, 2 and 3 run here, and a forceEnd stops the
		// loop.
		for (int i = 0; i < party.Count; i++)
		{
			if (forceEnd)
			{
				yield break;
			}
			if (enemies.Count > 0 && party[i].CanAct() && party[i].selectedAction?.Length > 0 && (party[i].selectedAction[0] == 2 || party[i].selectedAction[0] == 1 || party[i].selectedAction[0] == 3))
			{
				currentlyActing = party[i];
				Acts.IDs act = (Acts.IDs)party[i].selectedAction[2];
				if (party[i].selectedAction[0] == 3)
				{
					act = Acts.IDs.UseItem;
				}
				Battlers target;
				if (UseOnParty(i))
				{
					// The stored target index is passed through Main.Repeat with the count of the
					// list it will index.
					party[i].selectedAction[1] = (int)Main.Repeat(party[i].selectedAction[1], party.Count);
					if (party[i].selectedAction[0] == 3)
					{
						if (!Texts.items[(Items.IDs)party[i].selectedAction[2]].useOnEnemy)
						{
							target = party[party[i].selectedAction[1]];
						}
						else
						{
							party[i].selectedAction[1] = (int)Main.Repeat(party[i].selectedAction[1], enemies.Count);
							target = enemies[party[i].selectedAction[1]];
						}
					}
					else
					{
						target = party[party[i].selectedAction[1]];
					}
				}
				else
				{
					party[i].selectedAction[1] = (int)Main.Repeat(party[i].selectedAction[1], enemies.Count);
					target = enemies[party[i].selectedAction[1]];
				}
				// A member bound to an actTarget who acts (kind 2, id not 12) on a different enemy
				// skips the act; only the text is cleared.
				if (party[i].actTarget != null && party[i].selectedAction[0] == 2 && party[i].selectedAction[2] != 12 && target.id != party[i].actTarget.id)
				{
					GD.Print("DIFFERENT TARGET!");
					DWMenu.instance.battleText.Text = "";
				}
				else
				{
					// A skill flagged spAction turns into an act. The enemy's act for this member
					// is used if it has one. Otherwise the result is -2 when it has no
					// partyAction, or a random partyAction entry used as an index into its acts.
					if (party[i].selectedAction[0] == 1 && Texts.skills[act].spAction)
					{
						party[i].selectedAction[0] = 2;
						if (enemyData[target.id].partySpecificAct?.Count > 0 && enemyData[target.id].partySpecificAct.TryGetValue((Party.IDs)party[i].internalID, out var specificAct))
						{
							party[i].selectedAction[2] = (int)specificAct;
						}
						else if (enemyData[target.id].partyAction == null || enemyData[target.id].partyAction.Count == 0 || enemyData[target.id].partyAction[0] == -1)
						{
							party[i].selectedAction[2] = -2;
						}
						else
						{
							party[i].selectedAction[2] = (int)enemyData[target.id].acts[enemyData[target.id].partyAction[Main.RandomRange(0, enemyData[target.id].partyAction.Count - 1)]];
						}
						act = (Acts.IDs)party[i].selectedAction[2];
					}
					// The actor and any actExtra members play the act animation and are passed to
					// the act together.
					List<Battlers> potTargets = new List<Battlers> { party[i] };
					if (party[i].selectedAction[0] == 2)
					{
						party[i].entity.currentAnim = Entity.Animations.ActDo;
						target.latestAct.Add((Acts.IDs)party[i].selectedAction[2]);
						Coroutine.Start(ActEffect(party[i]));
						if (actExtra.ContainsKey(i))
						{
							for (int k = 0; k < actExtra[i].Length; k++)
							{
								Party.party[(int)actExtra[i][k]].entity.currentAnim = Entity.Animations.ActDo;
								Coroutine.Start(ActEffect(Party.party[(int)actExtra[i][k]]));
								potTargets.Add(Party.party[(int)actExtra[i][k]]);
							}
						}
					}
					else if (party[i].selectedAction[0] == 3)
					{
						party[i].entity.currentAnim = Entity.Animations.ItemDo;
					}
					else
					{
						party[i].entity.currentAnim = Entity.Animations.SkillDo;
					}
					DWMenu.instance.battleText.Text = "";
					// The act routine is looked up by the act's name, and the loop waits for it to
					// finish before the next member.
					Coroutine acting = Acts.DoActRoutine(act.ToString(), target, potTargets.ToArray());
					while (!acting.done)
					{
						yield return null;
					}
				}
				party[i].entity.currentAnim = Entity.Animations.BattleIdle;
				if (actExtra.ContainsKey(i))
				{
					for (int l = 0; l < actExtra[i].Length; l++)
					{
						Party.party[(int)actExtra[i][l]].entity.currentAnim = Entity.Animations.BattleIdle;
					}
				}
				yield return null;
			}
		}
		// After every member has acted, busy is waited on. The battle then ends if no enemies
		// remain or forceEnd is set; otherwise the attack phase follows.
		while (busy?.done == false)
		{
			yield return null;
		}
		if (enemies.Count <= 0 || forceEnd)
		{
			if (lastResult == EndState.BattleMemory)
			{
				BattleMemory.instance.won = true;
			}
			busy = Coroutine.Start(EndBattle());
		}
		else
		{
			state = State.DoAttack;
		}
	}
}
