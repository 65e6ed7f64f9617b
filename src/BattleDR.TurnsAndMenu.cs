/*
 * Runs the battle's turn cycle and the party's command menu. AdvanceTurn clears per-turn state,
 * starts KO and equipment regeneration, counts down stat modifiers, picks the next flavour message
 * through SetMessages and GetNextBattleText, then waits before setting state Next and redrawing.
 * NextActor hands control to a party member, and MenuInput reads input each frame and routes it by
 * state through ChooseCommand, ChooseTarget, OpenList, ListChosen and ConfirmAction. All of these
 * share option, maxOption, state and currentActor, and each ends with UpdateMenu redrawing from
 * them. DoDamage and Heal change HP and show numbers through ShowFloatingText.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json;

public partial class BattleDR : Node2D
{
    /// <summary>
    /// Coroutine that moves the battle to the next turn. The counter is raised before
    /// GetNextBattleText runs, so turn-based message rules see the new turn number.
    /// </summary>
    IEnumerator AdvanceTurn()
    {
        // An override message lasts exactly one turn unless skipMesOverride was set, and that flag
        // is itself used up here, so it protects the override for only one more turn.
        if (!skipMesOverride)
            overrideMes = -1;
        skipMesOverride = false;
        turn++;
        speedMult = 1;
        lastHurt = null;
        grazing.Clear();
        DWMenu.instance.grazeIndicator.Modulate = Main.colorClear;
        bool firstHeal = false;
        // Clears each member's choice from last turn and restores the idle or KO pose to match
        // their HP.
        for (int i = 0; i < party.Count; i++)
        {
            //Clean out some variables
            party[i].selectedAction = null;
            party[i].acted = false;
            party[i].actTarget = null;
            if (party[i].HP > 0)
                party[i].entity.currentAnim = Entity.Animations.BattleIdle;
            else
                party[i].entity.currentAnim = Entity.Animations.KO;
            // A KO'd member regains a sixth of MAXHP each turn through integer division; for
            // example, MAXHP 100 gives 16. Equipment healOverTime is added on top of this.
            int healing = 0;
            if (party[i].HP <= 0)
                healing += party[i].MAXHP / 6;
            // The three EQUIP slots hold item IDs, and -1 marks an empty slot, which is skipped
            // before the Texts.items lookup.
            for (int j = 0; j < 3; j++)
            {
                if (party[i].EQUIP[j] > -1)
                {
                    if (Texts.items[(Items.IDs)party[i].EQUIP[j]].healOverTime > 0)
                        healing += Texts.items[(Items.IDs)party[i].EQUIP[j]].healOverTime;
                }
            }
            if (healing > 0)
            {
                // Heal runs without particles or tint but shows its number. Only the first member
                // healed this turn plays the sound, so several heals at once make one sound.
                Coroutine.Start(Heal(party[i], healing, false, false, true, !firstHeal));
                firstHeal = true;
            }
        }
        for (int i = 0; i < enemies.Count; i++)
        {
            //Clean out some variables
            enemies[i].latestAct.Clear();
            enemies[i].blurbOverride = -1;
            enemies[i].internalFlags.Remove(hurtMercyFlag);
            enemies[i].forceAttack = false;
            enemies[i].attackOverride = -1;
        }
        for (int i = 0; i < allBattlers.Count; i++)
        {
            // atkMod and defMod are two-entry arrays: index 0 is the turns left and index 1 is the
            // bonus that DoDamage reads. For example, [2, 5] becomes [1, 5] after one turn and
            // null after the next, and DoDamage then counts a bonus of 0. A null modifier fails
            // the ?. comparison and is left alone.
            if (allBattlers[i].atkMod?[0] > 0)
            {
                allBattlers[i].atkMod[0]--;
                if (allBattlers[i].atkMod[0] == 0)
                    allBattlers[i].atkMod = null;
            }
            if (allBattlers[i].defMod?[0] > 0)
            {
                allBattlers[i].defMod[0]--;
                if (allBattlers[i].defMod[0] == 0)
                    allBattlers[i].defMod = null;
            }
            allBattlers[i].bulletSpeedMod = 0f;
        }
        Party.UpdateHUD(true);
        firstMes = false;
        grazed = false;
        actExtra.Clear();
        // Each noHitMercy entry pairs an enemy index with a mercy amount. The mercy is granted
        // only if the party took no damage over the turn, so this check must run before
        // turnDamageTaken is zeroed below.
        if (noHitMercy.Count > 0 && turnDamageTaken == 0)
        {
            for (int i = 0; i < noHitMercy.Count; i++)
            {
                Acts.AddSpare(enemies[noHitMercy[i][0]], noHitMercy[i][1], true, false);
            }
        }
        noHitMercy.Clear();
        turnDamageTaken = 0;
        extraTP = 0;
        // Chooses this turn's message before the menu is rebuilt, so UpdateMenu can show
        // messages[lastMes] as soon as the state becomes Next.
        GetNextBattleText();
        lastTP.Clear();
        consumeItems.Clear();
        lastActor.Clear();
        option = 0;
        focusAtk = -1;
        maxOption = 5;
        currentlyActing = null;
        currentActor = -1;
        // Waits until the accumulated Main.deltaTime reaches 3 before the player gets control
        // back.
        for (float i = 0; i < 3; i += Main.deltaTime)
        {
            yield return null;
        }
        state = State.Next;
        EnemyAnims();
        UpdateMenu();
    }

    /// <summary>
    /// Sets each enemy's idle animation. With force it is passed on to UpdateAnim.
    /// </summary>
    void EnemyAnims(bool force = false)
    {
        for (int i = 0; i < enemies.Count; i++)
        {
            // A locked enemy with an animation modifier plays that modifier's Idle variant and
            // skips the rest, including UpdateAnim.
            if (enemies[i].lockAnim && enemies[i].entity.animMod != Entity.AnimMods.None)
            {
                enemies[i].entity.anim.Play(enemies[i].entity.animMod.ToString() + "Idle");
                continue;
            }
            Entity.Animations toUse;
            // The spare idle is used only when the enemy has been acted on, can be spared, is at
            // 100 mercy or more, isn't locked and has a spare idle set. Otherwise it uses its
            // default idle.
            if (enemies[i].actedOn && !enemies[i].noMercy && enemies[i].spare >= 100 && !enemies[i].lockAnim && enemies[i].spareIdle != Entity.Animations.None)
                toUse = enemies[i].spareIdle;
            else
                toUse = enemies[i].defaultIdle;
            // Falls back to the generic Idle when the sprite's player has no animation by the
            // chosen name.
            if (enemies[i].entity.anim.HasAnimation(toUse.ToString()))
                enemies[i].entity.anim.Play(toUse.ToString());
            else
                enemies[i].entity.ForceAnim(Entity.animStrings[Entity.Animations.Idle]);
            enemies[i].entity.UpdateAnim(force);
        }
    }

    /// <summary>
    /// Gives one enemy's mercy, or the party-wide average when id is -1. Ids above 3 give 0.
    /// </summary>
    float GetMercy(int id = -1)
    {
        //-1 is average
        if (id > 3)
            return 0;
        if (id == -1)
        {
            // The average uses integer division: mercy 50 and 75 sum to 125, giving 62. The enemy
            // list must not be empty here.
            int total = 0;
            for (int i = 0; i < enemies.Count; i++)
            {
                total += enemies[i].spare;
            }
            return total / enemies.Count;
        }
        return enemies[id].spare;
    }

    /// <summary>
    /// Builds the battle's message pool once, or again when forced. Index 0 is the opening message
    /// and the later entries are the candidates for each turn.
    /// </summary>
    public void SetMessages(bool force = false)
    {
        if (messages == null || force)
        {
            messages = new List<Texts.BattleMes>();
            // The starting group is sorted by ID so it lines up with the sorted group that
            // GetNextBattleText compares needGroup against.
            initialGroup = initialGroup.OrderBy(x => (int)x).ToArray();
            if (initialGroup.Length > 1)
            {
                foreach (var group in Texts.battleMes.Keys)
                {
                    // Only a multi-enemy battle looks for a group entry. The first match's
                    // messages after the opener are tagged with the group, so they can be chosen
                    // only while exactly that group is present.
                    if (Common.Compare(group, initialGroup))
                    {
                        var groupMessages = Texts.battleMes[group];
                        for (int i = 1; i < groupMessages.Length; i++)
                        {
                            groupMessages[i].needGroup = initialGroup;
                        }
                        messages.AddRange(groupMessages);
                        break;
                    }
                }
            }
            // A group with no entry of its own still gets a generic opener at index 0.
            if (messages.Count == 0 && initialGroup.Length > 1)
                messages.Add(new Texts.BattleMes() { text = Texts.GetEnemyMes(104) });
            for (int i = 0; i < initialGroup.Length; i++)
            {
                if (Texts.enemyMes.TryGetValue(initialGroup[i], out Texts.BattleMes[] enemyMessages))
                {
                    var ownMessages = new List<Texts.BattleMes>(enemyMessages);
                    // In a group battle each enemy's own opener at index 0 is dropped, so the
                    // group opener stays the only one. Removing from the new list leaves
                    // Texts.enemyMes unchanged.
                    if (initialGroup.Length > 1)
                        ownMessages.RemoveAt(0);
                    for (int j = 0; j < ownMessages.Count; j++)
                    {
                        // Tags each enemy message with its enemy, so it is offered only while that
                        // enemy is still in the battle.
                        ownMessages[j].idToCheck = initialGroup[i];
                    }
                    messages.AddRange(ownMessages);
                }
            }
            // With nothing found, three generic texts serve as the opener and the turn candidates.
            if (messages.Count == 0 || messages[0] == null)
            {
                messages.Add(new Texts.BattleMes() { text = Texts.GetEnemyMes(105) });
                messages.Add(new Texts.BattleMes() { text = Texts.GetEnemyMes(140) });
                messages.Add(new Texts.BattleMes() { text = Texts.GetEnemyMes(141) });
            }
        }
    }

    /// <summary>
    /// Sets lastMes to this turn's message index. The order of precedence is an active override,
    /// then a special message, then the opener on turn 0, then a one-shot forceMes, then a weighted
    /// random pick among the messages whose conditions all hold.
    /// </summary>
    public void GetNextBattleText()
    {
        if (overrideMes > -1)
            return;
        SetMessages();
        int chosen;
        // While a special state is active, the first message marked special wins outright and sets
        // the warning flag.
        if (AnySpecial() != null)
        {
            for (chosen = 0; chosen < messages.Count; chosen++)
            {
                if (messages[chosen].special)
                {
                    lastMes = chosen;
                    specialWarning = true;
                    return;
                }
            }
        }
        if (turn == 0)
        {
            lastMes = 0;
            return;
        }
        if (forceMes > -1)
        {
            lastMes = forceMes;
            forceMes = -1;
            return;
        }
        var possibles = new List<int>();
        // Candidates start at 1 because index 0 is the opener. Each condition that fails skips the
        // message.
        for (int i = 1; i < messages.Count; i++)
        {
            var check = messages[i];
            var enemyCheck = check.idToCheck == null ? null : enemies.FirstOrDefault(x => x.id == check.idToCheck);
            var group = new Entity.IDs[enemies.Count];
            for (int j = 0; j < group.Length; j++)
            {
                group[j] = enemies[j].entity.id;
            }
            group = group.OrderBy(x => (int)x).ToArray();
            if (check.cant || check.special)
                continue;

            if (check.reqTurn > 0 && turn < check.reqTurn)
                continue;
            if (check.idToCheck != null && enemyCheck == null)
                continue;
            if (check.everyXTurns > 0 && turn % check.everyXTurns != 0)
                continue;
            // When no tracked enemy is present, the lifted comparison is false, so HP and
            // per-enemy mercy conditions skip the message.
            if (check.hpCheck > 0 && !(enemyCheck?.HPPercent() <= check.hpCheck))
                continue;
            if (check.mercyCheck > 0 && !(enemyCheck?.spare >= check.mercyCheck))
                continue;
            if (check.atMesCount > 0 && mesCount != check.atMesCount)
                continue;
            if (check.onlyTurn > 0 && turn != check.onlyTurn)
                continue;
            if (enemies.Count < check.reqEnemyAmt)
                continue;
            if (!CheckOverheat(check, enemyCheck))
                continue;
            // This second mercy check compares against the party-wide average. A mercyCheck of -1
            // turns it off.
            if (check.mercyCheck != -1f && GetMercy() < check.mercyCheck)
                continue;
            if (check.battleFlagReq != null && check.battleFlagReq.Count > 0)
            {
                if (!check.battleFlagReq.All(x => tempFlags.Contains(x)))
                    continue;
            }
            if (check.battleFlagLimit != null && check.battleFlagLimit.Count > 0)
            {
                // A limit list blocks the message only when every flag in it is set, not when just
                // one is.
                if (check.battleFlagLimit.All(x => tempFlags.Contains(x)))
                    continue;
            }
            if (check.needGroup != null)
            {
                if (!Common.Compare(check.needGroup, group))
                    continue;
            }
            // Flag and internal-flag rules apply only to messages tied to an enemy that is
            // present.
            if (enemyCheck != null && check.flagReq != null && check.flagReq.Count > 0)
            {
                if (!check.flagReq.All(x => tempFlags.Contains(x)))
                    continue;
            }
            if (enemyCheck != null && check.flagLimit != null && check.flagLimit.Count > 0)
            {
                if (check.flagLimit.All(x => tempFlags.Contains(x)))
                    continue;
            }
            if (enemyCheck != null && check.internalReq != null && check.internalReq.Count > 0)
            {
                if (!check.internalReq.All(x => enemyCheck.internalFlags.Contains(x)))
                    continue;
            }
            if (enemyCheck != null && check.internalLimit != null && check.internalLimit.Count > 0)
            {
                if (check.internalLimit.All(x => enemyCheck.internalFlags.Contains(x)))
                    continue;
            }
            // A weight of 50 or more makes the message certain. It clears earlier candidates and
            // stops the scan, so later messages aren't checked.
            if (check.weight >= 50)
            {
                possibles.Clear();
                possibles.Add(i);
                break;
            }
            else
            {
                // Smaller weights add that many entries, so weight 3 is three times as likely as
                // weight 1. Weight 0 never gets picked.
                for (int j = 0; j < check.weight; j++)
                {
                    possibles.Add(i);
                }
            }
        }
        var idToUse = 0;
        // Draws up to ten times to avoid repeating last turn's message. If only that message
        // qualifies, it is kept. An empty pool falls back to index 0.
        for (int i = 0; i < 10; i++)
        {
            idToUse = possibles.Count == 0 ? 0 : possibles[Main.RandomRange(0, possibles.Count - 1)];
            if (idToUse != lastMes)
                break;
        }
        // addCount and resetCount move mesCount, which atMesCount conditions test against.
        if (messages[idToUse].addCount)
        {
            mesCount++;
        }
        else if (messages[idToUse].resetCount)
        {
            mesCount = 0;
        }
        lastMes = idToUse;
    }

    /// <summary>
    /// Passes unless the message has a heat range of at least two entries and the enemy carries the
    /// heat gimmick. In that case the heat must fall inside the range, ends included; for example,
    /// heat 40 passes a range of [30, 60].
    /// </summary>
    static bool CheckOverheat(in Texts.BattleMes mes, in Battlers caller)
    {
        if (mes.overheat == null || mes.overheat.Length < 2 || !caller.HasMeta(hotGimmick))
            return true;
        float heatLevel = caller.GetMeta(hotGimmick).As<float>();
        return heatLevel >= mes.overheat[0] && heatLevel <= mes.overheat[1];
    }

    /// <summary>
    /// Looks up a narration line for the caller and shows it as a single dialogue page.
    /// </summary>
    public static void DoDiag(int text, Battlers caller, string[] portraits = null)
    {
        DoDiag(new string[] { Acts.GetNarration(text, caller) }, portraits);
    }

    public static void DoDiag(string[] text, string[] portraits = null)
    {
        for (int i = 0; i < text.Length; i++)
        {
            // Turns literal backslash-n and backslash-t sequences into real newlines and tabs.
            // This rewrites the caller's array in place.
            text[i] = text[i].Replace("\\n", "\n").Replace("\\t", "\t");
        }
        current.diag = new List<string>(text);
        // Passing no portraits clears the old ones, so earlier portraits don't carry over to this
        // dialogue.
        if (portraits != null)
            current.portraits = new List<string>(portraits);
        else
            current.portraits?.Clear();
        // Setting the visible ratio to zero makes the new text type out from the start. The second
        // box is reset only when portraits are given.
        DWMenu.instance.battleText.VisibleRatio = 0;
        if (portraits != null)
            DWMenu.instance.battleText2.VisibleRatio = 0;
    }

    public void ResetEnemyHighlight()
    {
        for (int i = 0; i < enemies.Count; i++)
        {
            enemies[i].entity.Modulate = Main.colorWhite;
        }
    }

    /// <summary>
    /// Moves the cursor by step. With clamp it stops at the ends; otherwise it wraps around. With
    /// maxOption 5 and option 4, a step of +1 wraps to 0, or stays at 4 when clamped. The scroll
    /// sound plays even when clamping prevents any movement.
    /// </summary>
    void ChangeOption(int step, bool clamp = false)
    {
        option += step;
        if (clamp)
        {
            if (option < 0)
                option = 0;
            else if (option >= maxOption)
                option = maxOption - 1;
        }
        else
        {
            if (option < 0)
                option = maxOption - 1;
            else if (option >= maxOption)
                option = 0;
        }
        Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
    }

    /// <summary>
    /// Coroutine that restores up to amt HP, capped at MAXHP: 50 HP plus 30 with a MAXHP of 70
    /// gives 70. An amt of zero or less changes no HP but still updates hpLastTurn and shows an
    /// empty number.
    /// </summary>
    static public IEnumerator Heal(Battlers target, int amt, bool playParticles = true, bool doColor = true, bool showText = true, bool playSound = true)
    {
        Color healColor = Colors.GreenYellow;
        Vector2 targPivot = DWMenu.instance.dmgNumberPivots[target.internalID].GlobalPosition;
        string text = "";
        if (amt > 0)
        {
            text = amt.ToString();
            // Healing a KO'd member puts them back in their battle idle pose.
            if (target.HP <= 0)
                target.entity.currentAnim = Entity.Animations.BattleIdle;
            if (playSound)
                Audio.PlaySound("snd_vurt.wav");
            target.HP = Mathf.Min(target.HP + amt, target.MAXHP);
            if (playParticles)
            {
                HealParticle part = Main.SpawnPrefab<HealParticle>(targPivot, "Damageables/Particles/Healing");
                // showText also hides the particle's own sprite, so a textless heal leaves no
                // visible number on the particle.
                part.sprite.Visible = showText;
                if (doColor)
                {
                    // With tinting on, the particle is swapped for a standalone copy of its
                    // sprite, shaded toward the heal colour and placed just above the menu.
                    var spr = new Sprite2D() { Texture = part.sprite.Texture };
                    spr.Scale = part.sprite.Scale;
                    // noPortrait is true when the HUD has no Portrait node, and that moves the
                    // sprite's child index up by one.
                    var noPortrait = (DWMenu.instance.partyHUDs[target.internalID].GetNodeOrNull<Control>("Portrait")) == null;
                    spr.GlobalPosition = part.sprite.GlobalPosition;
                    part.QueueFree();
                    DWMenu.instance.GetParent().AddChild(spr);
                    Main.SetChildIndex(spr, DWMenu.instance.GetIndex() + 1 - (noPortrait ? 0 : 1));
                    spr.TopLevel = true;
                    spr.Material = (ShaderMaterial)DWMenu.playerPortraitExtra.Duplicate();
                    ((ShaderMaterial)spr.Material).SetShaderParameter("difference", healColor);
                    // The tinted copy fades out in the particle's place.
                    Coroutine.Start(Common.Modulate(spr, Main.colorClear, 30)).onEnd += spr.QueueFree;
                }
                // Waits for the particle to be gone before the floating number appears.
                while (Main.Exists(part))
                    yield return null;
            }
        }
        target.hpLastTurn = target.HP;
        if (showText)
            ShowFloatingText(text, DWMenu.instance.dmgNumberPivots[target.internalID].GlobalPosition, healColor);
    }

    /// <summary>
    /// Returns the damage dealt, or 0 for a miss.
    /// </summary>
    public int DoDamage(Battlers attacker, Battlers target, float multiplier = 1f, bool miss = false, bool noTP = false, bool dontKill = false, bool showNumber = true, int? overrideDamage = default, List<StringName> tags = null)
    {
        // A null attacker becomes a blank battler with empty equipment, so damage from unsourced
        // hits still runs the same formula.
        attacker ??= new Battlers() { EQUIP = [-1, -1, -1] };
        // onlyOnExecutable is true for a party member whose chosen action type is 1 and whose
        // skill is flagged as usable only on executable enemies. Such a kill becomes an execution
        // instead of a flight.
        bool onlyOnExecutable = !attacker.enemy && attacker.selectedAction != null && attacker.selectedAction[0] == 1 && Texts.skills[(Acts.IDs)attacker.selectedAction[2]].onlyOnExecutable;
        // The hit number appears 16 px higher for each step of the attacker's posID, with a small
        // random horizontal shift.
        Vector2 hitPos = target.entity.GlobalPosition + Vector2.Up * 16 * attacker.posID + Vector2.Left * Main.RandomRange(-16, 3);
        int atkBonus = attacker.atkMod == null ? 0 : attacker.atkMod[1];
        int defBonus = target.defMod == null ? 0 : target.defMod[1];
        // Without an override, the base damage is the attacker's ATK.
        overrideDamage ??= attacker.ATK;
        int defToUse = target.DEF + defBonus;
        if (attacker.HasPierce() || tags?.Contains(pierceTag) == true)
            defToUse = 0;
        // The base plus the attack bonus is scaled by the multiplier and a random roll within plus
        // or minus damageRand, rounded, reduced by defence and clamped to 0 through 999. For
        // example, ATK 10, a bonus of 2, a multiplier of 1, a roll of 0 and DEF 5 give 7.
        int trueDamage = Mathf.Clamp(Mathf.RoundToInt(((float)overrideDamage + atkBonus) * multiplier * (1 + Main.RandomRange(-damageRand, damageRand))) - defToUse, 0, 999); //Calculate the true damage with a random roll
        Color col = Main.colorWhite;
        string text = "";

        target.hpLastTurn = target.HP;

        if (!attacker.enemy)
        {
            col = Main.instance.partyColors[attacker.internalID];

            if (!miss && !noTP)
            {
                // TP comes from damage before the dark doubling below, at one point per
                // defaultShootCD of damage, rounded down.
                var gainedTP = Mathf.FloorToInt(trueDamage / defaultShootCD);
                ChangeTP(gainedTP);
            }
        }
        if (attacker.HasDarkAttack() && target.HasMeta(darkTag))
        {
            // The doubling comes after the clamp, so the final damage can go past 999.
            trueDamage *= 2;
        }
        if (miss)
        {
            text = Texts.common[122];
        }
        else
        {
            target.entity.shake = boardSpeed;
            text = trueDamage.ToString();
        }
        if (!miss)
        {
            Audio.PlaySound("snd_damage.wav");
            // dontKill raises the floor to 1 HP, so the hit can't bring the target down.
            target.HP = Mathf.Clamp(target.HP - trueDamage, dontKill ? 1 : 0, target.MAXHP);
            if (trueDamage > 0)
                target.entity.currentAnim = Entity.Animations.Hurt;
            Coroutine.Stop(target.animRoutine, false);
            if (target.HP <= 0)//If they're reduced to 0 or less its a kill
            {
                // Normally a defeated target plays its execution, defeat event or flight. A defeat
                // event starts only when no event routine is running. When lastResult is Special,
                // the target is removed at once instead.
                if (lastResult != EndState.Special)
                {
                    if (onlyOnExecutable)
                    {
                        fleeing.Add(Coroutine.Start(KillAnim(target)));
                    }
                    else if (target.callEventOnDefeat != Acts.IDs.None)
                    {
                        if (events == null || events.done)
                            events = Acts.DoActRoutine(target.callEventOnDefeat.ToString(), target, [attacker]);
                    }
                    else if (!target.fleeing)
                    {
                        fleeing.Add(Coroutine.Start(Flee(target)));
                    }
                }
                else
                {
                    if (onlyOnExecutable)
                        RemoveEnemy(target, EndState.Executed);
                    else
                        RemoveEnemy(target, EndState.Defeated);
                }
            }
            else
            {
                // A survivor goes back to its default idle after a delay of 30.
                target.animRoutine = Coroutine.Start(target.entity.DelayedAnim(30f, target.defaultIdle));
            }
            // Damage heats up an enemy with the heat gimmick unless it is already overheated or
            // the hit is an execution. Fire against a fire-weak enemy adds 100; any other hit adds
            // a random 5 to 10.
            if (!onlyOnExecutable && target.HasMeta(hotGimmick) && !target.internalFlags.Contains(overheatTag))
            {
                if (target.HasMeta(weakFireTag) && tags?.Contains(fireTag) == true)
                {
                    Acts.AddHeat(target, (100));
                }
                else
                {
                    Acts.AddHeat(target, GD.RandRange(5, 10));
                }
            }
        }
        if (showNumber)
            ShowFloatingText(text, hitPos, col);
        // A miss reports 0 even though the roll produced damage.
        return miss ? 0 : trueDamage;
    }

    /// <summary>
    /// Spawns a damage number at a global position. It is parented to the current battle, else the
    /// current room, else Main, and the position is set after parenting.
    /// </summary>
    static public Control ShowFloatingText(string text, Vector2 pos, Color? color = default)
    {
        color ??= Main.colorWhite;
        var label = GD.Load<PackedScene>("res://Objects/UI/DamageNumberDR.tscn").Instantiate<Control>();
        label.GetChild<RichTextLabel>(0).Text = text;
        label.Modulate = color.Value;
        if (current != null)
            current.AddChild(label);
        else if (Room.current != null)
            Room.current.AddChild(label);
        else
            Main.instance.AddChild(label);
        label.GlobalPosition = pos;
        return label;
    }

    /// <summary>
    /// Arrow 0 marks more entries above and arrow 1 more entries below.
    /// </summary>
    void CursorVisibility(bool up, bool down)
    {
        DWMenu.instance.itemArrow[0].Visible = up;
        DWMenu.instance.itemArrow[1].Visible = down;
    }

    public void CursorVisibility(bool state)
    {
        for (int i = 0; i < 2; i++)
        {
            DWMenu.instance.itemArrow[i].Visible = state;
        }
    }

    /// <summary>
    /// Hands the turn to the first living member who has not chosen yet; once all have, the
    /// chosen acts, spells and items play out.
    /// </summary>
    void NextActor()
    {
        // A pending event keeps the turn from moving on until it finishes.
        if (EventCheck())
            return;
        // Members are tried in party order; the first one who can act and has no action yet takes
        // the menu.
        currentActor = party.FindIndex(x => x.CanAct() && x.selectedAction == null);
        // With no member left to choose, the player phase ends and the chosen actions move on to
        // be carried out.
        if (currentActor == -1)
        {
            soul.Visible = false;
            DWMenu.instance.battleText.Text = "";
            EmitSignal(SignalName.PlayerTurnEnd);
            state = State.DoSpells;
            return;
        }
        state = State.PlayerTurn;
        option = 0;
        maxOption = 5;
        UpdateMenu();
    }

    /// <summary>
    /// Player input for the command row, the target list and the act, spell and item lists. The
    /// command row runs Fight, Act or Magic, Item, Spare, Defend.
    /// </summary>
    void MenuInput()
    {
        bool confirm = Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]);
        bool cancel = Input.IsActionJustPressed(Main.keys[5]);
        // move is +1 or -1 from the horizontal keys and moveV from the vertical ones, and each is
        // 0 when both or neither are pressed.
        int move = (Input.IsActionJustPressed(Main.keys[3]) ? 1 : 0) - (Input.IsActionJustPressed(Main.keys[2]) ? 1 : 0);
        int moveV = (Input.IsActionJustPressed(Main.keys[1]) ? 1 : 0) - (Input.IsActionJustPressed(Main.keys[0]) ? 1 : 0);
        // chosen is the actor's own action array, so writing its slots fills in the member's
        // action directly.
        int[] chosen = party[currentActor].selectedAction;
        switch (state)
        {
            case State.PlayerTurn:
                CheckStats();
                // The turn's message types out one letter a frame.
                if (DWMenu.instance.battleText.VisibleRatio < 1)
                    DWMenu.instance.battleText.VisibleCharacters++;
                if (move != 0)
                {
                    ChangeOption(move);
                    UpdateMenu();
                }
                else if (confirm)
                    ChooseCommand();
                else if (cancel)
                    ReturnToPrevious();
                break;
            case State.SelectTarget:
                if (moveV != 0)
                {
                    ChangeOption(moveV);
                    UpdateMenu(1);
                }
                ResetEnemyHighlight();
                // The hovered enemy pulses while the target is an enemy. Party targeting shows no
                // highlight.
                if (!playerSelect)
                    enemies[option].entity.Modulate = Main.colorWhite.Lerp(Main.colorGlow, Mathf.Abs(Common.SinOverTime(0.5f)));
                if (confirm)
                {
                    // Slot 1 of the action always holds the target index.
                    chosen[1] = option;
                    ResetEnemyHighlight();
                    // An act is picked once its enemy is; the other commands are complete here.
                    if (chosen[0] == (int)Selected.Act && chosen.Length == 2)
                        OpenList(State.SelectAct);
                    else
                        ConfirmAction(chosen);
                }
                else if (cancel)
                {
                    // Backing out of a spell or item target returns to its list with the cursor on
                    // that entry. An IndexOf miss of -1 is clamped to 0 by OpenList.
                    if (chosen[0] == (int)Selected.Magic)
                        OpenList(State.SelectSkill, possibleActs.IndexOf((Acts.IDs)chosen[2]));
                    else if (chosen[0] == (int)Selected.Item)
                        OpenList(State.SelectItem, SaveFile.current.dwItems.IndexOf((Items.IDs)chosen[2]));
                    else
                        CancelEnemySelect();
                }
                break;
            default:
                if (move != 0 || moveV != 0)
                {
                    // Lists have two columns, so up and down move by two and left and right by
                    // one, clamped within the list.
                    ChangeOption(move + moveV * 2, true);
                    UpdateMenu(1);
                }
                if (confirm)
                    ListChosen(chosen);
                else if (cancel && state == State.SelectAct)
                    ChooseTarget(false, chosen[1]);
                else if (cancel)
                    CancelEnemySelect();
                break;
        }
    }

    /// <summary>
    /// Starts the highlighted command. Blocked commands and Item with an empty inventory buzz and
    /// do nothing, which also keeps the item list from opening empty.
    /// </summary>
    void ChooseCommand()
    {
        Battlers actor = party[currentActor];
        if (blockedCommands?.Contains(option) == true || (option == 2 && SaveFile.current.dwItems.Count == 0))
        {
            Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
            return;
        }
        Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
        selectedLast = option;
        switch (option)
        {
            case 0:
                // Attack needs only a target. Slot 1 is filled in when the target is confirmed.
                actor.selectedAction = [Battlers.ActionType.Attack, 0];
                ChooseTarget(false);
                break;
            case 1 when actor.doMagicMenu:
                // Magic and Item get a third slot of -1, which the list fills in once an entry is
                // chosen.
                actor.selectedAction = [(int)Selected.Magic, 0, -1];
                OpenList(State.SelectSkill);
                break;
            case 1:
                // An act action has only two slots, which tells the target step to open the act
                // list next. Spare below already has its third slot, so it is confirmed as soon as
                // its target is.
                actor.selectedAction = [(int)Selected.Act, 0];
                ChooseTarget(false);
                break;
            case 2:
                actor.selectedAction = [(int)Selected.Item, 0, -1];
                OpenList(State.SelectItem);
                break;
            case 3:
                actor.selectedAction = [(int)Selected.Act, 0, (int)Acts.IDs.Spare];
                ChooseTarget(false);
                break;
            default:
                // Option 4, and any index past it, defends without further choices.
                ConfirmAction([Battlers.ActionType.Guard]);
                break;
        }
    }

    /// <summary>
    /// Opens target selection on the party side or the enemy side, using UpdateMenu mode 2 or mode
    /// 0.
    /// </summary>
    void ChooseTarget(bool partySide, int start = 0)
    {
        playerSelect = partySide;
        state = State.SelectTarget;
        option = start;
        UpdateMenu(partySide ? 2 : 0);
    }

    void OpenList(State list, int start = 0)
    {
        state = list;
        option = Mathf.Max(start, 0);
        UpdateMenu();
    }

    /// <summary>
    /// Handles a confirmed list entry. Items either apply at once or ask for a target on the side
    /// their data names. Skills cost TP and buzz when there isn't enough.
    /// </summary>
    void ListChosen(int[] chosen)
    {
        if (state == State.SelectItem)
        {
            Items.IDs item = SaveFile.current.dwItems[option];
            chosen[2] = (int)item;
            if (Texts.items[item].skipSelection || Texts.items[item].instantUse)
                ConfirmAction(chosen);
            else
                ChooseTarget(!Texts.items[item].useOnEnemy);
            return;
        }
        Acts.IDs skill = possibleActs[option];
        if (Texts.skills[skill].TP > TP)
        {
            Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
            return;
        }
        if (state == State.SelectAct)
            ConfirmAction([chosen[0], chosen[1], (int)skill]);
        else
        {
            chosen[2] = (int)skill;
            if (Texts.skills[skill].skipSelection)
                ConfirmAction(chosen);
            else
                ChooseTarget(Texts.skills[skill].useOnParty);
        }
    }

    /// <summary>
    /// Locks in the current member's choice. What it costs, the TP and a consumable item, is
    /// recorded so that ReturnToPrevious can give it back, and the members an act takes along
    /// lose their own turn. Defending gives TP instead.
    /// </summary>
    void ConfirmAction(int[] chosen)
    {
        // Defending gains defendTP, acts and spells cost their skill's TP, and other actions leave
        // TP alone.
        Battlers actor = party[currentActor];
        int tpChange = chosen[0] == Battlers.ActionType.Guard ? defendTP : chosen[0] is (int)Selected.Act or (int)Selected.Magic ? -Texts.skills[(Acts.IDs)chosen[2]].TP : 0;
        Items.IDs item = chosen[0] == (int)Selected.Item && !Texts.items[(Items.IDs)chosen[2]].nonConsumable ? (Items.IDs)chosen[2] : Items.IDs.None;
        // lastActor, lastTP and consumeItems each get one entry per confirmed member, in order, so
        // that undoing can restore the TP from before this change and return the item.
        // Non-consumable items are recorded as None.
        lastActor.Add(currentActor);
        lastTP.Add(TP);
        consumeItems.Add(item);
        SaveFile.current.dwItems.Remove(item);
        ChangeTP(tpChange);
        actor.selectedAction = chosen;
        // A skill with useTurns pulls in the listed members, or every member for ALL, who can
        // still act and haven't chosen. They are marked as acted, and actExtra records them under
        // this actor's index.
        if ((chosen[0] == (int)Selected.Act || chosen[0] == (int)Selected.Magic) && Texts.skills[(Acts.IDs)chosen[2]].useTurns is List<Party.IDs> turns)
        {
            Battlers[] extra = party.Where(x => x != actor && x.CanAct() && x.selectedAction == null && (turns.Contains(Party.IDs.ALL) || turns.Contains((Party.IDs)x.internalID))).ToArray();
            foreach (Battlers member in extra)
            {
                member.acted = true;
                member.entity.currentAnim = Entity.Animations.ActReady;
            }
            if (extra.Length > 0)
                actExtra[currentActor] = extra.Select(x => (Party.IDs)x.internalID).ToArray();
        }
        actor.entity.currentAnim = (Selected)chosen[0] switch
        {
            Selected.Attack => Entity.Animations.AttackReady,
            Selected.Magic => Entity.Animations.SkillReady,
            Selected.Act => Entity.Animations.ActReady,
            Selected.Item => Entity.Animations.ItemReady,
            _ => Entity.Animations.Defend
        };
        actor.hud.SetIcon();
        soul.Visible = false;
        ResetEnemyHighlight();
        // State Next hands control back so the next member can be chosen.
        state = State.Next;
        UpdateMenu();
    }

    /// <summary>
    /// Shows the page of list that holds option, two columns of three rows, and puts the soul on
    /// option; the arrows tell of pages above and below. Acts that cost more TP than there is are
    /// greyed, and an item shows its short description.
    /// </summary>
    void MultiPageSelection<T>(List<T> list)
    {
        // Each page holds six entries. For example, option 7 is on page 1, which shows entries 6
        // to 11.
        const int pageSize = 6;
        maxOption = list.Count;
        int page = option / pageSize;
        string text = "[table=2]";
        for (int i = page * pageSize; i < Mathf.Min(list.Count, (page + 1) * pageSize); i++)
        {
            text += "[cell expand=1]\t\t" + list[i] switch
            {
                Items.IDs item => Texts.items[item].name,
                Acts.IDs act when Texts.skills[act].TP > TP => neutralColor + Texts.skills[act].name + colorTagEnd,
                Acts.IDs act => Texts.skills[act].name,
                _ => list[i].ToString()
            } + "[/cell]";
        }
        DWMenu.instance.battleText.Text = text + "[/table]";
        soul.Visible = true;
        // The soul's column comes from option % 2 and its row from (option % 6) / 2, 17 px per
        // row; option 7 sits in the right column of the first row.
        soul.Position = new Vector2(-147 + option % 2 * DWMenu.instance.battleText.Size.X / 2, 77 + option % pageSize / 2 * 17);
        CursorVisibility(page > 0, (page + 1) * pageSize < list.Count);
        // The list must not be empty, since it is indexed at option.
        if (list[option] is Items.IDs chosen)
            DWMenu.instance.battleDesc.Text = "[color=gray]" + Texts.items[chosen].shortDesc;
    }

    /// <summary>
    /// Redraws the battle box for the current state. In target selection, any mode except 0 or 2
    /// only moves the soul, and in skill and act lists any mode except 0 keeps the current list.
    /// </summary>
    void UpdateMenu(int mode = 0)
    {
        bool descActive = extended.Contains(state);
        // Any ratio of 1 or more shows the whole text; the menu states show their text at once.
        DWMenu.instance.battleText.VisibleRatio = 99;
        DWMenu.instance.battleText2.Visible = descActive;
        DWMenu.instance.battleDesc.GetParent<Control>().Visible = descActive;
        CursorVisibility(false);
        // The TP preview stays only while a list with descriptions is open.
        if (!descActive)
            tpPreview = 0;
        switch (state)
        {
            case State.PlayerTurn:
                checkingStats = 0;
                DWMenu.instance.partyHUDs[currentActor].UpdateOpt(option);
                soul.Visible = false;
                // On turn 0 no message has been chosen by AdvanceTurn, so the opener is chosen
                // here.
                if (turn == 0)
                    GetNextBattleText();
                DWMenu.instance.battleText.Visible = true;
                if (overrideMes > -1)
                    DWMenu.instance.battleText.Text = TextSystem.SetButtonString(Texts.GetEnemyMes(overrideMes));
                else
                    DWMenu.instance.battleText.Text = TextSystem.SetButtonString(messages[lastMes].text);
                // The turn's message types out only the first time it is shown; later redraws
                // within the turn show it in full.
                if (!firstMes)
                    DWMenu.instance.battleText.VisibleRatio = 0;
                firstMes = true;
                break;
            case State.SelectTarget:
                if (mode == 0 || mode == 2)
                {
                    // A mode of 2 lists the party instead of the enemies. Any other non-zero mode
                    // keeps the current text and only moves the cursor.
                    maxOption = mode == 2 ? party.Count : enemies.Count;
                    soul.Visible = true;
                    string text = "\t\t";
                    string barsText = "";
                    for (int i = 0; i < maxOption; i++)
                    {
                        if (mode == 2)
                        {
                            text += party[i].name;
                            barsText += GetTextBar(party[i].HPPercent()) + "[color=black].\t\t\n";
                        }
                        else
                        {
                            // Enemies that can be spared are listed in yellow. Each row gets an HP
                            // bar, then a mercy bar with its percentage, or a no-mercy icon for
                            // enemies that can't be spared.
                            var canSpare = enemies[i].CanSpare();
                            if (canSpare)
                                text += "[color=yellow]";
                            text += enemies[i].name;
                            if (canSpare)
                                text += colorTagEnd;
                            barsText += GetTextBar(enemies[i].HPPercent()) + "\t\t";
                            if (!enemies[i].noMercy)
                                barsText += GetTextBar(enemies[i].spare / 100f, Main.colorYellow) + " [color=gray]" + enemies[i].spare + "%[/color]\n";
                            else
                                barsText += "[img]res://Sprites/Menus/Menu Sprites/NoMercy.tres[/img]\n";
                        }
                        text += "\n\t\t";
                    }
                    DWMenu.instance.battleText2.Text = barsText;
                    DWMenu.instance.battleText2.VisibleCharacters = -1;
                    DWMenu.instance.battleText.Text = text;
                }
                DWMenu.instance.battleText2.Visible = true;
                soul.Position = new Vector2(-147, 77 + (option * 17));
                break;
            case State.SelectItem:
                this.MultiPageSelection(SaveFile.current.dwItems);
                break;
            case State.SelectSkill:
            case State.SelectAct:
                if (mode == 0)
                {
                    // The list is built from the actor's own options. For an act, it adds the
                    // targeted enemy's acts that can be used now.
                    var options = new List<int>(GetPossibleActs(-1));
                    if (state == State.SelectAct)
                    {
                        for (int i = 0; i < enemies[allBattlers[currentActor].selectedAction[1]].acts.Count; i++)
                        {
                            var act = enemies[allBattlers[currentActor].selectedAction[1]].acts[i];
                            if (CanUseAct(act))
                                options.Add((int)act);
                        }
                    }
                    // possible and possibleActs hold the same entries, as ints and as act IDs; the
                    // cursor indexes both.
                    possible = options.ToArray();
                    possibleActs.Clear();
                    for (int i = 0; i < possible.Length; i++)
                    {
                        possibleActs.Add((Acts.IDs)possible[i]);
                    }
                }
                this.MultiPageSelection(possibleActs);
                // A party-action skill lists, for each enemy, the act it would trigger for this
                // member. A member-specific act comes first; otherwise the enemy's first party
                // action is used, and the default act stands in when there is none or it is -1.
                if (Texts.skills[(Acts.IDs)possible[option]].spAction)
                {
                    string text = "";
                    for (int i = 0; i < enemies.Count; i++)
                    {
                        var enemy = enemies[i];
                        if (enemy.partySpecificAct?.Count > 0 && enemy.partySpecificAct.TryGetValue((Party.IDs)allBattlers[currentActor].internalID, out var result))
                        {
                            text += "* " + Texts.skills[result].name + "\n";
                        }
                        else if (enemy.partyAction == null || enemy.partyAction.Count == 0 || enemy.partyAction[0] == -1 || enemy.acts[enemy.partyAction[0]] == Acts.IDs.DefaultAct)
                        {
                            text += "* " + Texts.skills[Acts.IDs.DefaultAct].name + "\n";
                        }
                        else
                        {
                            text += "* " + Texts.skills[enemies[i].acts[enemy.partyAction[0]]].name + "\n";
                        }
                    }
                    DWMenu.instance.battleDesc.Text = "[color=gray]" + text;
                }
                else if (Texts.skills[(Acts.IDs)possible[option]].desc != null)
                {
                    DWMenu.instance.battleDesc.Text = "[color=gray]" + Texts.skills[(Acts.IDs)possible[option]].desc;
                    if (Texts.skills[(Acts.IDs)possible[option]].TP > 0)
                        DWMenu.instance.battleDesc.Text += "\n[color=#ED7117]" + Texts.skills[(Acts.IDs)possible[option]].TP + "% TP";
                }
                else
                {
                    DWMenu.instance.battleDesc.Text = "";
                }
                // The hovered skill's TP cost becomes the preview shown while the list is open.
                tpPreview = Texts.skills[(Acts.IDs)possible[option]].TP;
                break;
            default:
                break;
        }
    }
}
