/*
 * Battle acts and scripted battle events are coroutine methods on one lazily created Acts
 * instance. DoActRoutine looks a method up by name through reflection, stores the acting battlers
 * in the static actors list that the acts read (actors[0] is the performer), starts the method as
 * a Coroutine and, during a DR battle, hooks ActionHasEnded to its end. A typical act queues
 * narration with BattleDR.DoDiag and changes mercy through AddSpare, or sets flags, stat
 * modifiers, blurbs or damage on the target. It plays animations and then waits until
 * BattleDR.current.diag is empty, so the battle continues only after the text. Some acts chain
 * another act by passing an IDs name back into DoActRoutine, some run timed input minigames built
 * on barPrefab, and the UT group drives BattleUT through WaitText and EndUTBattleMessage instead.
 * Because actors is static and replaced on each DoActRoutine call, a still-running act reads
 * whatever the latest call stored.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Where all actions happen.
/// </summary>
public class Acts
{
    /// <summary>
    /// Created on the first DoActRoutine call; acts started through DoActRoutine run on this
    /// object, so the non-static rope field is shared between them.
    /// </summary>
    public static Acts instance;
    /// <summary>
    /// Battlers taking part in the current act, rebuilt by each DoActRoutine call; acts treat
    /// actors[0] as the performer, and some read or add a second entry (Wrench, HugTestEnemy).
    /// </summary>
    public static List<Battlers> actors;
    /// <summary>
    /// Starts the act method whose name equals name: GetMethod finds the public method and Invoke
    /// passes target as the single argument, so the method must take one parameter that accepts a
    /// Battlers. A name with no matching method makes GetMethod return null, and the Invoke call
    /// then throws. Chained acts pass IDs values through ToString(), so an IDs value reaches a
    /// method only when the member name and the method name are spelled the same.
    /// </summary>
    public static Coroutine DoActRoutine(StringName name, Battlers target, Battlers[] actors = null)
    {
        instance ??= new Acts();
        // With no actors given, the battler at BattleDR.current.currentActor acts alone; this
        // default reads BattleDR.current, so it needs a running DR battle.
        actors ??= new Battlers[1] { BattleDR.current.allBattlers[BattleDR.current.currentActor] };
        // The array is copied into a fresh list, so acts that Add to actors do not write into the
        // caller's array.
        Acts.actors = new List<Battlers>(actors);

        if (BattleDR.current != null)
        {
            BattleDR.inputCD = 5;
            BattleDR.current.CursorVisibility(false);
        }
        Coroutine routine = Coroutine.Start(instance.GetType().GetMethod(name).Invoke(instance, new object[] { target }) as IEnumerator);
        if (BattleDR.current != null)
            routine.onEnd += BattleDR.current.ActionHasEnded;
        return routine;
    }
    /// <summary>
    /// Names of acts and events. Values count up from ENDBATTLE = -3 and DefaultAct = -2, so None
    /// is -1, Check is 0, and each later member is one more than the one before; inserting a member
    /// shifts the numbers of all that follow. Spare and Apprehend pass callOnSpared and
    /// callOnApprehend names to DoActRoutine, so those names must match act methods.
    /// </summary>
    public enum IDs
    {
        ENDBATTLE = -3,
        DefaultAct = -2,
        /// <summary>
        /// None is the -1 value that Spare and Apprehend compare against to mean no follow-up act.
        /// </summary>
        None,
        Check,
        NonLethalShot,
        Apprehend,
        ExecutionerBlow,
        TalkTestEnemy,
        HugTestEnemy,
        NOT_SET,
        AvoidTestEnemy,
        HealBell,
        ShieldBarrier,
        SharpShoot,
        KAction,
        Spare,
        SharpenPenceller,
        RubEraser,
        AAction,
        ACT,
        JAction,
        InsultEraser,
        ScribbleEraser,
        PencilBefriend,
        PencilBerate,
        EraserTalk,
        EraserBerate,
        UseItem,
        PennyDeath,
        PennyBerate,
        PennyConvince,
        EncourageKanako,
        MopperCheer,
        MopperDirt,
        MopperClean,
        FoxForgive,
        FoxPlead,
        FoxBerate,
        Foxfire,
        HeatWave,
        HealShower,
        AxisAtkUP,
        UnnerveGas,
        BearingTalkDown,
        BearingBrace,
        BearingPlead,
        AxisSiren,
        BellCover,
        BellShush,
        BellIgnore,
        AxisParadox,
        AxisRequest,
        StaplerRefill,
        StaplerPress,
        StaplerPet,
        GearSpin,
        GearOil,
        SpinSelf,
        Homerun,
        Wrench,
        Drill,
        MelodyDance,
        HealingSonata,
        StranglingThreads,
        RulerStraight,
        RulerBad,
        Flee,
        EndBattleMem,
        MimicShoot,
        GAction,
        GenericSoothe,
        DarkRootUntangle,
        DarkRootUntangleX,
        CoolPencilCompliment,
        CoolPencilReal,
        CoolPencilChallenge,
        SlugRequest,
        SlugSugar,
        SlugSalt,
        BlobWiggle,
        BlobCompliment,
        BlobWiggleX,
        HonvichDistract,
        SnipperFollow,
        SnipperDodge,
        Honvich1Defeat,
        Honvich2Defeat,
        HonvichApprehend,
        BearingApprehend,
        RiderKnockDown,
        RiderGraze,
        FoxlaceDefeat,
        FoxlaceSpare,
        RulerFormX,
        FocusSoulSpeed,
        PencellerBefriendX,
        EraserRubX,
        PolygonEndure,
        MarkerFetch,
        LegoDeerDecorate,
        LegoDeerCompliment,
        LegoDeerRemove,
        SpookyBossScream,
        WormPull,
        SpookyBossTalk,
        SpookyBossPanic,
        SpookyBossTouch,
        SpookyBossIgnore,
        SadieUTPartyActs,
        SpareLW,
        CheckLW,
        ClippyHelp,
        ClippySort,
        OtherEnemiesFlee,
        OtherEnemiesFleeApprehend,
        OtherEnemiesFleeDefeat,
        ChujinAct,
        SentinelMatch,
        NineTailsAdjust,
        PinkPencellerRecalculate,
        PinkPencellerMiscalculate,
        SyrupShakeOff,
        SyrupAskHeal,
        TosterHeatSolo,
        TosterHeatTeam,
        GanchoStruggle,
        GanchoGrasp,
        GanchoRemember,
        GanchoToughOut,
        GanchoFocus,
        GanchoSpeedUp,
        CoffeeMinionAct,
        CoffeeMinionActX,
        JoeDrinkAtk,
        JoeDrinkSpd,
        BunBunPlead,
        BunBunReason,
        /// <summary>
        /// Members listed several to a line still take consecutive values in the order written.
        /// </summary>
        Description, Squeak, Reload, Cool, Avoid,
        BatCap, Heal_MK, Repel_Prayer, Dispel, Mace, Rend,
        Snack, Greed, Repair, Coerce, Explosion, LaserJuice,
        Heal_SP, Bomb, Tightrope, Scramble, Defend, Yak,
        Cover, Checkup, Agitate, Buzz, EntrustTP, Compose,
        Suspend, Boo, Stascape, Distract, Reason, Eat,
        ShockCycle, Grapple, DistractGrasp, GraspBreak, Digest, Chase,
        Chomp, SpectreTune, BoilHot, Wait_Normal, DigNail, Ambush,
        Dark, Shackle_Hex, Sap, Caw, Submit
    }
    /// <summary>
    /// Freed by OtherEnemiesFleeApprehend when it still holds a live node; IsInstanceValid there
    /// also covers the null case.
    /// </summary>
    private Node rope;
    #region Basic Interactions
    /// <summary>
    /// Shows the target's check text with an attack/defense header, then waits for the dialogue to
    /// close before restoring the actor's idle animation and the soul.
    /// </summary>
    public IEnumerator Check(Battlers target)
    {
        Audio.PlaySound("snd_mercyadd.wav");
        actors[0].entity.anim.Play("ActDo");
        BattleDR.current.ResetEnemyHighlight();
        DWMenu.instance.soul.Visible = false;
        DWMenu.instance.battleText2.Visible = false;
        DWMenu.instance.battleDesc.GetParent<Control>().Visible = false;

        Coroutine.Start(BattleDR.ActEffect(actors[0], 15));

        // Clone gives a separate array, so writing the header into text[0] leaves the shared
        // Texts.checks entry unchanged for the next Check.
        string[] text = Texts.checks[target.id].Clone() as string[];
        // The header is prefixed before the placeholders are replaced, so @1 and @2 anywhere in
        // the first line are swapped too. Example: name "Gear", ATK 12, DEF 3 gives "* GEAR: 12 AT
        // 3 DF" followed by a newline and the original first line.
        text[0] = ("* " + (target.name).ToUpper() + ": @1 AT @2 DF\n" + text[0]).Replace("@1", target.ATK.ToString()).Replace("@2", target.DEF.ToString());

        BattleDR.DoDiag(text);

        // DoDiag only queues the lines; the act stays running until the queue empties.
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        actors[0].entity.anim.Play("BattleIdle");
        DWMenu.instance.soul.Visible = true;
    }
    /// <summary>
    /// Spares a target that CanSpare allows and removes it from the battle; otherwise it adds a
    /// little mercy and shows the refusal line.
    /// </summary>
    public IEnumerator Spare(Battlers target)
    {
        // Recorded before the check, so even a failed spare leaves Spared as the last potential
        // end state.
        BattleDR.current.lastPotentialEndState = BattleDR.EndState.Spared;
        if (target.CanSpare())
        {
            Audio.PlaySound("snd_spare_ch1.wav");
            BattleDR.DoDiag(new string[] { Texts.battleNarration[0].Replace("[NAME]",actors[0].name).Replace("[TARGET]",target.name) });
            BattleDR.ShowFloatingText(Texts.common[102], target.entity.GlobalPosition + Vector2.Left * 16, Main.colorYellow);
            Coroutine wait = null;
            // Only enemies that may flee slide away; wait stays null for the rest, and the fade
            // loop below runs only for fleeing ones.
            if (!target.dontFlee)
                wait = Coroutine.Start(target.entity.Slide(Vector2.Right, 60,2,true));
            Coroutine.Start(BattleDR.ActEffect(target, 0));

            (Main.Particle("AttackShine", target.entity.GlobalPosition + target.center, 4086, BattleDR.current, false) as Node2D).Scale = new Vector2(-1, 1);
            // The enemy leaves the battle's bookkeeping right away, while its node stays on screen
            // until it fades out or is paused below.
            BattleDR.RemoveEnemy(target, BattleDR.EndState.Spared);
            if (!target.dontFlee)
            {
                // Each frame blends the colour 10% closer to Main.colorClear, independent of
                // Main.deltaTime, until the slide ends; after 10 frames 0.9^10 ≈ 35% of the gap
                // remains.
                while (wait?.done == false)
                {
                    target.entity.Modulate = target.entity.Modulate.Lerp(Main.colorClear, 0.1f);
                    yield return null;
                }
                // Delete runs only after the slide has finished, so the node disappears once it is
                // off to the side.
                target.Delete();
            }
            else
            {
                // Enemies that stay on screen have their spared counts raised here: the battle's
                // result entry resultAmts[2][1] and the save's running total.
                BattleDR.current.resultAmts[2][1]++;
                SaveFile.current.values[SaveFile.sparedTotal]++;
                target.entity.anim.Pause();
            }

            while (BattleDR.current.diag.Count > 0)
                yield return null;

            // A chained act named by callOnSpared starts only after the spare narration closes,
            // with the same actors, and is stored as BattleDR.current.busy.
            if (target.callOnSpared != IDs.None)
                BattleDR.current.busy = DoActRoutine(target.callOnSpared.ToString(), target, actors.ToArray());
        }
        else
        {
            // Unsparable targets get 5 mercy unless noFreeSpare is set; force: false keeps noMercy
            // targets at their current value.
            if (!target.noFreeSpare)
                AddSpare(target, 5, force: false);
            BattleDR.DoDiag(new string[] { Texts.battleNarration[1].Replace("[NAME]", actors[0].name).Replace("[TARGET]", target.name) });
            while (BattleDR.current.diag.Count > 0)
                yield return null;
        }
    }
    /// <summary>
    /// Ends a battle-memory fight: shows the BattleMemEnd text, fades music and the screen to
    /// white, clears started, then waits until BattleDR.current is null. The default null target
    /// lets it be started with or without a battler.
    /// </summary>
    public IEnumerator EndBattleMem(Battlers target = null)
    {
        // When a text box is already open, no end text is shown; the routine only waits for the
        // battle's busy coroutine and returns.
        if (TextSystem.instance.Visible)
        {
            while (BattleDR.current?.busy?.done == false)
                yield return null;
            yield break;
        }

        TextSystem.GetText("BattleMemEnd");
        while (TextSystem.instance.Visible)
            yield return null;

        Audio.ChangeMusic((Audio.AudioBlock)null, 1);
        CameraController.Transition(Main.colorWhite, 120);
        while (!CameraController.transitionRoutine.done)
            yield return null;

        // Clearing started after the white transition and then polling BattleDR.current keeps this
        // coroutine alive until the battle object is gone.
        BattleDR.current.started = false;
        while (BattleDR.current != null)
            yield return null;
    }
    #endregion
    #region Unique
    /// <summary>
    /// Casts fire on the target: a narration line, a pause, a Foxfire particle at the target's
    /// centre, then fire-tagged magic damage.
    /// </summary>
    public IEnumerator Foxfire(Battlers target)
    {
        Audio.PlaySound("snd_spellcast_ch1.wav");
        BattleDR.DoDiag(new string[] { Texts.battleNarration[2].Replace("[NAME]",actors[0].name) });
        // These waits add Main.deltaTime each frame until they reach the limit, so their length is
        // in deltaTime units, not frames.
        var wait = 0f;
        while (wait < 20)
        {
            yield return null;
            wait += Main.deltaTime;
        }

        var fire = GD.Load<PackedScene>("res://Objects/Particles/Foxfire.tscn").Instantiate<Node2D>();
        BattleDR.current.AddChild(fire);
        fire.ZIndex = 3000;
        fire.GlobalPosition = target.entity.GlobalPosition + target.center;

        // Base damage is MAGIC × 10 rounded, plus 35: MAGIC 3 gives 65.
        int damage = Mathf.RoundToInt(actors[0].MAGIC * 10) + 35;

        // Targets with the weak-fire meta take 1.5 times that, rounded; 65 becomes 97.5 before
        // rounding.
        if (target.HasMeta(BattleDR.weakFireTag))
            damage = Mathf.RoundToInt(damage * 1.5f);

        // The computed amount and the fire tag are handed to DoDamage with a multiplier of 1.
        BattleDR.current.DoDamage(actors[0], target, 1, false, true, false, true, damage, new() { BattleDR.fireTag });


        wait = 0;
        while (wait < 30)
        {
            yield return null;
            wait += Main.deltaTime;
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Shoots the target at a 0.85 multiplier after a short wind-up; if the target is left at
    /// exactly 1 HP, floating text common[103] appears over it.
    /// </summary>
    public IEnumerator NonLethalShot(Battlers target)
    {
        actors[0].entity.anim.Stop();
        var wait = 0f;
        while (wait < 10)
        {
            yield return null;
            wait += Main.deltaTime;
        }
        actors[0].entity.currentAnim = Entity.Animations.AttackReady;
        BattleDR.DoDiag(new string[] { GetNarration(3, target) });
        wait = 0;
        while (wait < 5)
        {
            yield return null;
            wait += Main.deltaTime;
        }
        Main.Particle("AttackShine", actors[0].atkPartOffset, 4086, actors[0].entity, true);

        Main.Particle(Party.party[actors[0].internalID].hitPart, target.center, 4086, target.entity, true);
        wait = 0;
        while (wait < 5)
        {
            yield return null;
            wait += Main.deltaTime;
        }

        BattleDR.current.DoDamage(actors[0], target, 0.85f, false, true, true, true);
        if (target.HP == 1)
            BattleDR.ShowFloatingText(Texts.common[103], target.center + target.entity.GlobalPosition);
        wait = 0;
        while (wait < 30)
        {
            yield return null;
            wait += Main.deltaTime;
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;

        actors[0].entity.currentAnim = Entity.Animations.BattleIdle;
    }
    /// <summary>
    /// Waits until the battle has started, then shows KanakoFirstBattle and waits for the text box
    /// to close.
    /// </summary>
    public IEnumerator FirstBattleEvent()
    {
        while (!BattleDR.current.started)
            yield return null;
        TextSystem.GetText("KanakoFirstBattle");
        while (TextSystem.instance.Visible)
            yield return null;
    }
    /// <summary>
    /// Waits for the battle to start and shows the text for the given step: state 0 loads
    /// WardenTutorial1, state 2 loads WardenTutorial3.
    /// </summary>
    public IEnumerator WardenTutorial(int state = 0)
    {
        while (!BattleDR.current.started)
            yield return null;
        TextSystem.GetText("WardenTutorial" + (1 + state));
        while (TextSystem.instance.Visible)
            yield return null;
    }
    /// <summary>
    /// Both Eraser talk acts add 35 mercy and differ only in narration and blurb: 4 for berating, 5
    /// for talking.
    /// </summary>
    public IEnumerator EraserBerate(Battlers target)
    {
        AddSpare(target, 35);
        BattleDR.DoDiag(new string[] { GetNarration(4, target) });
        target.blurbOverride = 4;

        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    public IEnumerator EraserTalk(Battlers target)
    {
        AddSpare(target, 35);
        BattleDR.DoDiag(new string[] { GetNarration(5, target) });
        target.blurbOverride = 5;

        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Fetches a narration line by index and fills it in. A backslash followed by n becomes a
    /// newline, and a backslash followed by t becomes two spaces in a UT battle and a tab
    /// otherwise. [NAME] becomes the first actor's name and [TARGET] the target's. A null actors
    /// list, first actor or target gives a null replacement, which string.Replace treats as
    /// removing the token.
    /// </summary>
    public static string GetNarration(int id, Battlers target)
    {
        return Texts.battleNarration[id].Replace("\\n", "\n").Replace("\\t", BattleUT.current != null ? "  " : "\t")
            .Replace("[NAME]", actors?[0]?.name).Replace("[TARGET]", target?.name);
    }
    /// <summary>
    /// Rubs every Eraserhead at once. One not yet flagged Rub gets the flag, 50 mercy and blurb 5;
    /// one already flagged sets mixed, adds 15 mercy to target and shows blurb 6.
    /// </summary>
    public IEnumerator EraserRubX(Battlers target)
    {
        bool mixed = false;
        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
        {
            if (BattleDR.current.enemies[i].id == Entity.IDs.Eraserhead)
            {
                if (!BattleDR.current.enemies[i].internalFlags.Contains("Rub"))
                {
                    AddSpare(BattleDR.current.enemies[i], 50);
                    BattleDR.current.enemies[i].internalFlags.Add("Rub");
                    BattleDR.current.enemies[i].blurbOverride = 5;
                }
                else
                {
                    mixed = true;
                    AddSpare(target, 15);
                    BattleDR.current.enemies[i].blurbOverride = 6;
                }
            }
        }
        // Narration 107 is shown in every case; narration 108 follows only when at least one
        // Eraserhead had been rubbed before.
        BattleDR.DoDiag(new string[] { GetNarration(107, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        if (mixed)
        {
            BattleDR.DoDiag(new string[] { GetNarration(108, target) });
            while (BattleDR.current.diag.Count != 0)
                yield return null;
        }
    }
    /// <summary>
    /// Single-target rub: the first rub flags Rub and gives 50 mercy, and later rubs give 15, so
    /// two rubs total 65.
    /// </summary>
    public IEnumerator RubEraser(Battlers target)
    {
        if (!target.internalFlags.Contains("Rub"))
        {
            target.internalFlags.Add("Rub");
            AddSpare(target, 50);
            BattleDR.DoDiag(new string[] { GetNarration(6, target) });
            target.blurbOverride = 5;
        }
        else
        {
            BattleDR.DoDiag(new string[] { GetNarration(7, target) });
            AddSpare(target, 15);
            target.blurbOverride = 6;
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Flags are checked in the order Berated, Befriend, neither, so a pencil that was befriended
    /// and later berated takes the Berated branch and gets no mercy.
    /// </summary>
    public IEnumerator SharpenPenceller(Battlers target)
    {
        if (target.internalFlags.Contains("Berated"))
        {
            BattleDR.DoDiag(new string[] { GetNarration(8, target) });
            target.blurbOverride = 8;
        }
        else if (target.internalFlags.Contains("Befriend"))
        {
            target.entity.anim.Play("Happy");
            // ATK is set to 30 and raised by 5 below, so it ends at 35 whatever it was before; the
            // 100 mercy fills the bar.
            target.ATK = 30;
            BattleDR.DoDiag(new string[] { GetNarration(9, target) });
            AddSpare(target, 100);
            target.ATK += 5;
            target.blurbOverride = 3;
        }
        else
        {
            BattleDR.DoDiag(new string[] { GetNarration(10, target) });
            target.blurbOverride = 4;
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// BefriendPencil refuses berated pencils, which then get narration 76 instead of 11.
    /// </summary>
    public IEnumerator PencilBefriend(Battlers target)
    {
        if (!BefriendPencil(target))
            BattleDR.DoDiag(new string[] { GetNarration(76, target) });
        else
            BattleDR.DoDiag(new string[] { GetNarration(11, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Adds mercy (35 unless given) and the Befriend flag to a pencil not flagged Berated, and
    /// returns true; a berated pencil is left unchanged and false is returned.
    /// </summary>
    static bool BefriendPencil(Battlers target, int mercy = 35)
    {
        if (!target.internalFlags.Contains("Berated"))
        {
            AddSpare(target, mercy);
            // The Contains check keeps Befriend from being listed twice when the act is repeated.
            if (!target.internalFlags.Contains("Befriend"))
                target.internalFlags.Add("Befriend");
            target.blurbOverride = 5;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Group befriend over all enemies: Pencellers go through BefriendPencil with 50,
    /// CoolPencellers and PencellerRiders get 35, and every other enemy 10. A berated Penceller is
    /// refused and sets mixed, which adds narration 108 after 106.
    /// </summary>
    public IEnumerator PencellerBefriendX(Battlers target)
    {
        bool mixed = false;
        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
        {
            switch (BattleDR.current.enemies[i].id)
            {
                case Entity.IDs.Penceller:
                    if (BefriendPencil(BattleDR.current.enemies[i], 50))
                        BattleDR.current.enemies[i].blurbOverride = 5;
                    else
                        mixed = true;
                    break;
                case Entity.IDs.CoolPenceller:
                case Entity.IDs.PencellerRider:
                    AddSpare(BattleDR.current.enemies[i], 35);
                    break;
                default:
                    AddSpare(BattleDR.current.enemies[i], 10);
                    break;
            }
        }
        BattleDR.DoDiag(new string[] { GetNarration(106, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        if (mixed)
        {
            BattleDR.DoDiag(new string[] { GetNarration(108, target) });
            while (BattleDR.current.diag.Count != 0)
                yield return null;
        }
    }
    /// <summary>
    /// Berating flags the pencil Berated once. An unbefriended pencil gets 25 mercy and blurb 6,
    /// while a befriended one loses all mercy, shows blurb 7 and has its MONEY tripled.
    /// </summary>
    public IEnumerator PencilBerate(Battlers target)
    {
        if (target.internalFlags.Contains("Befriend"))
            target.entity.currentAnim = Entity.Animations.Hurt;
        BattleDR.DoDiag(new string[] { GetNarration(12, target) });

        if (!target.internalFlags.Contains("Berated"))
            target.internalFlags.Add("Berated");

        if (!target.internalFlags.Contains("Befriend"))
        {
            target.blurbOverride = 6;
            AddSpare(target, 25);
        }
        else
        {
            target.spare = 0;
            target.blurbOverride = 7;
            // Befriend is not cleared here, so each further berate triples MONEY again: 10 becomes
            // 30, then 90.
            target.MONEY *= 3;
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        // Set back to Idle after the text, ending the Hurt pose used for befriended pencils.
        target.entity.currentAnim = Entity.Animations.Idle;
    }
    /// <summary>
    /// Uses the item stored in the actor's selectedAction[2] on the target after a short pause,
    /// then applies the item's TP and speed-up effects with stacked floating texts.
    /// </summary>
    public IEnumerator UseItem(Battlers target)
    {
        Items.IDs item = (Items.IDs)actors[0].selectedAction[2];
        // amt counts the floating texts shown so far: the first sits at offset × 1 = (5, -10) and
        // plays the sound, and a second sits at (10, -20) without sound.
        int amt = 1;
        Vector2 offset = new Vector2(5, -10);
        BattleDR.DoDiag(new string[] { GetNarration(13, target).Replace("[ITEM]", Texts.items[item].name) });
        for (float i = 0; i < 30; i += Main.deltaTime)
            yield return null;
        DWMenu.UseItem(target.posID, item);
        if (Texts.items[item].tp > 0)
        {
            // TP is clamped to 0..100: 90 TP plus an item worth 20 ends at 100.
            BattleDR.current.TP = Mathf.Clamp(BattleDR.current.TP + Texts.items[item].tp, 0, 100);
            if (amt == 1)
                Audio.PlaySound("snd_cardrive.wav", 1, 1.05f);
            BattleDR.ShowFloatingText(Texts.common[144], target.entity.GlobalPosition + offset * amt);
            amt++;
        }
        if (Texts.items[item].speedUp)
        {
            // speedMult is set to 1.5, not multiplied, so a second speed item does not stack.
            BattleDR.current.speedMult = 1.5f;
            if (amt == 1)
                Audio.PlaySound("snd_cardrive.wav", 1, 1.05f);
            BattleDR.ShowFloatingText(Texts.common[191], target.entity.GlobalPosition + offset * amt);
            amt++;
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Kanako & Cole-Unique
    /// <summary>
    /// Hugs party[1] while the save's hugAmt is under 5: the actor dashes over, settles into the
    /// hug, the partner blushes and a hug text plays, then the actor returns. When hugAmt is
    /// already 3 or more the partner turns upset, and the hug that raises it to 5 ends in a
    /// push-away; after that only narration 84 is shown.
    /// </summary>
    public IEnumerator HugTestEnemy(Battlers target)
    {
        if (SaveFile.current.values[SaveFile.hugAmt] < 5)
        {
            BattleDR.DoDiag(new string[] { GetNarration(83, target) });
            // The partner joins actors as actors[1] for this act; DoActRoutine rebuilds the list
            // for the next act.
            actors.Add(BattleDR.current.party[1]);
            int originalZ = actors[0].entity.ZIndex;
            actors[0].entity.ZIndex = 3000;
            // Remembers whether the partner's animation was stopped, so it can be stopped again
            // after UpdateAnim restarts it at the end.
            bool stoppedAnim = !actors[1].entity.anim.IsPlaying();

            bool pushed = false;
            var startPos = actors[0].entity.GlobalPosition;
            var hugPos = actors[1].entity.GlobalPosition + new Vector2(8, 0);
            var targetP = hugPos + new Vector2(16, 0);
            actors[0].entity.doTrail = true;
            actors[0].entity.direction = Entity.Direction.East;
            actors[0].entity.currentAnim = Entity.Animations.Idle;
            // The dash lerps toward targetP, 16 px beyond hugPos, and the next loop eases back
            // from there, giving a small overshoot.
            for (float i = 0; i < 20; i += Main.deltaTime)
            {
                actors[0].entity.GlobalPosition = startPos.Lerp(targetP, i / 20);

                yield return null;
            }
            actors[0].entity.GlobalPosition = hugPos;
            actors[0].entity.doTrail = false;
            actors[0].entity.anim.Play("Hug");
            actors[0].entity.sprite.FlipH = true;

            for (float i = 0; i < 20; i += Main.deltaTime)
            {
                actors[0].entity.GlobalPosition = targetP.Lerp(hugPos, i / 20);
                yield return null;
            }

            actors[1].entity.anim.Play("BlushBattle");
            for (float i = 0; i < 60; i += Main.deltaTime)
                yield return null;

            while (BattleDR.current.diag.Count != 0)
                yield return null;

            // The very first hug only sets FirstHug and raises kanakoCounter; hugAmt starts
            // counting from the second hug, which loads KanaHug0.
            if (!SaveFile.HasFlag(SaveFile.Flags.FirstHug))
            {
                TextSystem.GetText("KanaHugFirst");
                SaveFile.AddFlag(SaveFile.Flags.FirstHug);
                SaveFile.current.values[SaveFile.kanakoCounter]++;
            }
            else
            {
                TextSystem.GetText("KanaHug" + SaveFile.current.values[SaveFile.hugAmt]);
                if (SaveFile.current.values[SaveFile.hugAmt] >= 3)
                    actors[1].entity.anim.Play("HugUpset");
                // The < 5 check caps hugAmt at 5.
                if (SaveFile.current.values[SaveFile.hugAmt] < 5)
                    SaveFile.current.values[SaveFile.hugAmt]++;
            }
            while (TextSystem.instance.Visible)
                yield return null;

            // Checked after the increment: a hug that started with hugAmt 4 shows KanaHug4, raises
            // it to 5 and ends pushed.
            if (SaveFile.current.values[SaveFile.hugAmt] >= 5)
            {
                actors[1].entity.anim.Play("PushAway");
                actors[0].entity.anim.Play("Splat");
                pushed = true;
                targetP += Vector2.Right * 25;
            }
            if (!pushed)
                actors[0].entity.anim.PlayBackwards();

            // A push travels 25 px further on a SmoothStep curve in 15 units; a normal release
            // moves linearly in 20.
            for (float i = 0, time = pushed ? 15 : 20; i <= time; i += Main.deltaTime)
            {
                actors[0].entity.GlobalPosition = hugPos.Lerp(targetP, pushed ? Mathf.SmoothStep(0, 1, i / time) : i / time);
                yield return null;
            }
            for (float i = 0; i < (pushed ? 50 : 5); i += Main.deltaTime)
                yield return null;
            if (!pushed)
            {
                actors[0].entity.sprite.FlipH = false;
                actors[0].entity.anim.Play("SideIdleDW");
            }

            for (float i = 0; i < 20; i += Main.deltaTime)
                yield return null;
            // The return dash keeps its trail only while hugAmt is under 4.
            actors[0].entity.doTrail = SaveFile.current.values[SaveFile.hugAmt] < 4;
            if (!pushed)
                actors[0].entity.sprite.FlipH = true;

            for (float i = 0; i < 20; i += Main.deltaTime)
            {
                actors[0].entity.GlobalPosition = targetP.Lerp(startPos, i / 20);
                yield return null;
            }
            actors[0].entity.GlobalPosition = startPos;
            actors[0].entity.doTrail = false;
            actors[0].entity.UpdateAnim(true);
            actors[1].entity.UpdateAnim(true);

            actors[0].entity.ZIndex = originalZ;
            actors[0].entity.sprite.FlipH = false;
            if (stoppedAnim)
                actors[1].entity.anim.Stop();

            // Mercy is read after the counter update: FoxBoss gets 10 while hugAmt < 4, and other
            // enemies 5 while hugAmt < 3. A hug that raises hugAmt from 2 to 3 gives FoxBoss 10
            // and the rest nothing.
            for (int i = 0; i < BattleDR.current.enemies.Count; i++)
            {
                if (BattleDR.current.enemies[i].id == Entity.IDs.FoxBoss)
                {
                    if (SaveFile.current.values[SaveFile.hugAmt] < 4)
                        AddSpare(BattleDR.current.enemies[i], 10);
                }
                else if (SaveFile.current.values[SaveFile.hugAmt] < 3)
                    AddSpare(BattleDR.current.enemies[i], 5);
            }
        }
        else
        {
            BattleDR.DoDiag(new string[] { GetNarration(84, target) });
            while (BattleDR.current.diag.Count != 0)
                yield return null;
        }
    }
    /// <summary>
    /// Raises a target's mercy by percent, clamped to 0..100, marks it actedOn and shows the amount
    /// as yellow floating text. sound lets group acts play the mercy sound once; force lets mercy
    /// through noMercy, but the MercyLocked save flag blocks it either way.
    /// </summary>
    public static void AddSpare(Battlers target, int percent, bool sound = true, bool force = false)
    {
        if (target.noMercy && !force || SaveFile.HasFlag(SaveFile.Flags.MercyLocked))
            return;
        if (sound)
            Audio.PlaySound("snd_mercyadd.wav");
        // The clamp also lets a negative percent lower mercy without going below 0.
        target.spare = Mathf.Clamp(target.spare + percent, 0, 100);
        target.actedOn = true;
        // The text shows the requested amount, not the change: 90 mercy plus 50 ends at 100 yet
        // displays 50%.
        BattleDR.ShowFloatingText(Mathf.Min(percent, 100) + "%", target.entity.GlobalPosition, Main.colorYellow);
    }
    /// <summary>
    /// Test-enemy acts with fixed narration; talking gives 50 mercy, and avoiding (below) gives
    /// 100.
    /// </summary>
    public IEnumerator TalkTestEnemy(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { "* " + actors[0].name + " attempts to talk to the cactus.\n* Unsurprisingly, it doesn't reply." });
        AddSpare(target, 50);
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    public IEnumerator AvoidTestEnemy(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { "* " + actors[0].name + " avoids touching the cactus.\n* Somehow, you feel it is relieved by this." });
        AddSpare(target, 100);
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Ends at once without any effect.
    /// </summary>
    public IEnumerator Dream(Battlers target)
    {
        yield break;
    }
    /// <summary>
    /// Boosts party[1]'s attack. The boost sound and narration 14 play only when neither the
    /// battle's WeirdStart temp flag nor the save's WeirdStart flag is set; otherwise narration 15
    /// plays silently.
    /// </summary>
    public IEnumerator EncourageKanako(Battlers target)
    {
        if (!BattleDR.current.tempFlags.Contains("WeirdStart") && !SaveFile.current.flags.Contains(SaveFile.Flags.WeirdStart))
        {
            BattleDR.DoDiag(new string[] { GetNarration(14, target) });
            Audio.PlaySound("snd_boost.wav");
        }
        else
            BattleDR.DoDiag(new string[] { GetNarration(15, target) });
        // The modifier is the pair {1, half of ATK rounded up}, whichever narration played: ATK 15
        // gives {1, 8}.
        Party.party[1].atkMod = new[] {1, Mathf.CeilToInt(Party.party[1].ATK * 0.5f)};
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Lowers a worm's stunned meta by one per call. When the count would reach 0 or below, the
    /// stun ends instead: the worm shakes, loses the stunned flag and meta, returns to Idle with
    /// its particles on, and pops from a flat (1.5, 0.1) scale back to normal. WormPull sets the
    /// count to 2, so the first call lowers it to 1 and the next ends the stun.
    /// </summary>
    public IEnumerator WormPull2(Battlers worm)
    {
        if (worm.GetMeta(BattleDR.stunned, 0).AsInt32() - 1 <= 0)
        {
            CameraController.Shake(30, 3);
            worm.entity.Shake(30, 2);
            while (worm.entity.shake > 0)
                yield return null;
            Audio.PlaySound("snd_grab.wav");
            worm.internalFlags.Remove(BattleDR.stunned);
            worm.RemoveMeta(BattleDR.stunned);
            worm.entity.animMod = Entity.AnimMods.None; worm.entity.anim.Play("Idle");
            (worm.entity.extras[3] as CpuParticles2D).Emitting = true;
            var scaleStart = new Vector2(1.5f, 0.1f);
            for (float i = 0, time = 10; i <= time; i += Main.deltaTime)
            {
                worm.entity.Scale = scaleStart.Lerp(Vector2.One, Mathf.SmoothStep(0, 1, i / time));
                yield return null;
            }
            worm.entity.Scale = Vector2.One;
        }
        else
            worm.SetMeta(BattleDR.stunned, worm.GetMeta(BattleDR.stunned, 0).AsInt32() - 1);
        yield return Coroutine.Wait(10);
    }
    /// <summary>
    /// Lasso minigame against a worm. An already stunned target only gets narration 113. Otherwise
    /// the lasso is thrown and the player must press the shown button three times before the act
    /// bar runs out. Success stuns the worm with mercy and a defence drop, while a wrong key or a
    /// timeout lets it bite through.
    /// </summary>
    public IEnumerator WormPull(Battlers target)
    {
        if (target.internalFlags.Contains(BattleDR.stunned))
        {
            BattleDR.DoDiag(new string[1] { GetNarration(113, target) });
            while (BattleDR.current.diag.Count != 0)
                yield return null;
        }
        else
        {
            actors[0].entity.anim.Play("LassoStart");
            yield return Coroutine.Wait(20);
            Audio.PlaySound("snd_spearrise_ch1.wav");
            var part = target.entity.extras[3] as CpuParticles2D;

            float time = 30;
            actors[0].entity.anim.Play("LassoDo");
            // Waits for the actor entity's AnimSignal before spawning the rope.
            SignalAwaiter animSignal = actors[0].entity.ToSignal(actors[0].entity, Entity.SignalName.AnimSignal);
            while (!animSignal.IsCompleted)
                yield return null;
            var lassoRope = lassoPrefab.Instantiate<Line2D>();
            BattleDR.current.AddChild(lassoRope);
            var lassoItself = lassoRope.GetChild<Sprite2D>(0);
            var lassoEnd = lassoRope.GetChild<Sprite2D>(1);
            lassoRope.ZIndex = 4096;
            lassoRope.GlobalPosition = actors[0].entity.GlobalPosition + new Vector2(20, -19);
            lassoItself.GlobalPosition = lassoRope.GlobalPosition;
            Vector2 end = target.entity.GlobalPosition + target.center;
            Vector2 startPos = lassoRope.GlobalPosition;
            // The lasso head follows a quadratic curve whose control point is 60 px above the
            // midpoint between the rope origin and the target centre.
            var mid = startPos.Lerp(end, 0.5f) + Vector2.Up * 60;
            float counter = 0;
            while (counter < time)
            {
                lassoItself.GlobalPosition = Common.Beizier(lassoRope.GlobalPosition, mid, end, counter / time);
                lassoRope.ClearPoints();
                // The rope is rebuilt each frame from 4 points sampled at t = 0, 1/3, 2/3 and 1
                // along a curve from its origin to the lasso head.
                for (int i = 0; i < 4; i++)
                {
                    lassoRope.AddPoint(Common.Beizier(Vector2.Zero, -10, lassoRope.ToLocal(lassoItself.GlobalPosition), i / 3f));
                }
                yield return null;
                counter += Main.deltaTime;
            }
            lassoItself.Visible = false; lassoEnd.Visible = false;
            Audio.PlaySound("snd_impact_ch1.wav");
            CameraController.Shake(5, 1);
            target.entity.anim.Play("Caught");
            yield return Coroutine.Wait(10);
            BattleDR.DoDiag(new string[1] { GetNarration(110, target) });
            // Bar length 230; the input loop below ends when its currentTime reaches 0.
            var actBar = barPrefab.Instantiate<BattleActBar>();
            DWMenu.instance.AddChild(actBar);
            actBar.Activate(0, 230);
            var button = new Sprite2D() { ZIndex = 3000, Scale = Vector2.One * 1.5f };
            BattleDR.current.AddChild(button);
            button.GlobalPosition = target.entity.GlobalPosition + Vector2.Up * 60;
            // buttonID picks one of the first four Main.keys bindings, the same index used for the
            // prompt sprite; times counts correct presses.
            int buttonID = GD.RandRange(0, 3); int times = 0;
            // wait doubles as a state: -100 means a prompt is live, and a positive value counts
            // down a dark pause after a hit. Dropping into 0..-50 after a pause picks a new prompt
            // and sets -100 again.
            float wait = -100;
            yield return null;
            while (actBar.currentTime > 0)
            {
                bool failInput = false;
                button.Texture = TextSystem.buttonSprites[buttonID];
                if (wait > 0)
                {
                    button.Modulate = Main.colorDark;
                    wait -= Main.deltaTime;
                }
                else
                {
                    if (wait > -50)
                    {
                        button.Visible = true;
                        buttonID = GD.RandRange(0, 3);
                        wait = -100;
                    }
                    // The third hit ends the loop only after its pause has run out, so success
                    // arrives 30 deltaTime units after the last press.
                    if (times >= 3)
                        break;
                    button.Modulate = Mathf.Sin(Engine.GetProcessFrames() * 0.75f) > 0 ? Main.colorWhite : Main.colorGray;
                    for (int i = 0; i < 4; i++)
                    {
                        // Any of the four keys that does not match ends the minigame as a failure;
                        // with no press the prompt just blinks.
                        if (Input.IsActionJustPressed(Main.keys[i]))
                        {
                            if (buttonID == i)
                            {
                                wait = 30;
                                times++;
                                Audio.PlaySound("snd_coin_ch1.wav");
                                button.Visible = false;
                            }
                            else
                            {
                                Audio.PlaySound("snd_error.wav");
                                failInput = true;
                                break;
                            }
                        }
                    }
                }
                if (failInput)
                    break;
                yield return null;
            }
            button.QueueFree();
            actBar.QueueFree();
            CameraController.Shake(30, 2);
            while (CameraController.instance.shakeTime > 0)
                yield return null;
            // The worm's particles start in both outcomes.
            part.Emitting = true;


            // Three hits give 50 mercy, defMod {2, -30} and the Weird animation mode, and the rope
            // is reeled back in over 10 units.
            if (times >= 3)
            {
                CameraController.Shake(30, 3);
                BattleDR.DoDiag(new string[1] { GetNarration(112, target) });
                actors[0].entity.anim.Play("LassoPull");
                target.entity.animMod = Entity.AnimMods.Weird;
                Audio.PlaySound("snd_grab.wav", 1, 0.85f).Bus = "Reverb";
                target.entity.anim.Play("WeirdIdle");
                AddSpare(target, 50);
                target.defMod = new int[] { 2, -30 };

                time = 10;
                counter = 0;
                while (counter < time)
                {
                    lassoItself.GlobalPosition = end.Lerp(lassoRope.GlobalPosition, counter / time);
                    lassoRope.ClearPoints();
                    lassoRope.AddPoint(Vector2.Zero);
                    lassoRope.AddPoint(lassoRope.ToLocal(lassoItself.GlobalPosition));
                    yield return null;
                    counter += Main.deltaTime;
                }
                lassoRope.Visible = false;
                while (BattleDR.current.diag.Count != 0)
                    yield return null;
                // Stunned meta 2 is the count that WormPull2 lowers; the stunned flag also keeps
                // the next WormPull from starting the minigame.
                target.SetMeta(BattleDR.stunned, 2);
                target.internalFlags.Add(BattleDR.stunned);
                target.lockAnim = true;
            }
            else
            {
                // Fewer than three hits: the worm bites, the rope breaks with particles and the
                // actor is hurt; no mercy is given.
                BattleDR.DoDiag(new string[1] { GetNarration(111, target) });
                target.entity.anim.Play("Bite");
                Audio.PlaySound("snd_break2.wav", 1, 0.85f).Bus = "Reverb";
                CameraController.Shake(30, 3);
                Main.Particle("RopeBreak", lassoEnd.GlobalPosition, 4096, BattleDR.current, false);
                actors[0].entity.anim.Play("Hurt_2");
            }

            lassoRope.QueueFree();
            lassoEnd.QueueFree();
            yield return Coroutine.Wait(30);
            while (BattleDR.current.diag.Count != 0)
                yield return null;

        }
    }

    /// <summary>
    /// Tries to catch the target with a timed bar of length 100 after narration 114.
    /// </summary>
    public IEnumerator Apprehend(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(114, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        var actBar = barPrefab.Instantiate<BattleActBar>();
        DWMenu.instance.AddChild(actBar);
        actBar.Activate(0, 100);
        bool pressed = false;
        // The Confirm that closed the narration is still just-pressed this frame.
        yield return null;
        while (actBar.currentTime > 0)
        {
            if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
            {
                pressed = true;
                break;
            }
            yield return null;
        }
        CameraController.Shake(40, 0.5f);
        // Processing is disabled so the bar stays as it is while the result plays; it is freed
        // after the text.
        actBar.ProcessMode = Node.ProcessModeEnum.Disabled;
        // Pressing Confirm before the bar empties is the losing case: the target bites and the
        // actor is hurt. Letting the bar run out fires an arrow into the target, catches it and
        // gives 100 mercy.
        if (pressed)
        {
            Audio.PlaySound("snd_break2.wav", 1, 1f).Bus = "Reverb";
            BattleDR.DoDiag(new string[1] { GetNarration(115, target) });
            target.entity.anim.Play("Bite");

            actors[0].entity.anim.Play("Hurt_2");
        }
        else
        {
            BattleDR.DoDiag(new string[1] { GetNarration(116, target) });

            var sprite = new Sprite2D() { ZIndex = 3000, Texture = GD.Load<Texture2D>("res://Sprites/Particles/Arrow.tres"), Scale = new Vector2(-1, 1) };
            BattleDR.current.AddChild(sprite);
            sprite.GlobalPosition = actors[0].center + actors[0].entity.GlobalPosition + Vector2.Right * 30;
            Vector2 end = target.entity.GlobalPosition + target.center;

            // DiagonalMove carries the arrow from just right of the actor to the target centre at
            // speed 350 while spinning.
            DiagonalMove mover = new() { target = end, speed = 350, startPos = sprite.GlobalPosition, spin = 30 };
            while (mover.counter < mover.time)
            {
                mover.Update(sprite, 2);
                yield return null;
            }
            Audio.PlaySound("snd_impact_ch1.wav");

            (Main.Particle("AttackShineBlue", end, 4096, CameraController.instance, false) as Node2D).Scale = sprite.Scale;
            sprite.QueueFree();
            target.entity.anim.Play("Caught");
            AddSpare(target, 100);
        }

        while (BattleDR.current.diag.Count != 0)
            yield return null;
        actBar.QueueFree();
        // A caught enemy leaves the battle apprehended; as with sparing, some chain a follow-up act.
        if (!pressed)
        {
            // Runs only after the text has closed and the bar has been freed.
            BattleDR.RemoveEnemy(target, BattleDR.EndState.Apprehended);
            if (target.callOnApprehend != IDs.None)
                BattleDR.current.busy = DoActRoutine(target.callOnApprehend.ToString(), target, actors.ToArray());
        }
    }
    /// <summary>
    /// Kanako jumps in, winds up and swings a bat that damages every enemy in
    /// BattleDR.current.enemies at a 0.9 multiplier, then returns.
    /// </summary>
    public IEnumerator Homerun(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(136, target) });
        var kanako = actors[0].entity;

        kanako.anim.Play("Bat0");
        // With one enemy the landing spot is 80 px left of it; with several, the fixed point (30,
        // -15) is used. Both are Position values in the parent's space.
        Vector2 targetP = BattleDR.current.enemies.Count == 1 ? BattleDR.current.enemies[0].entity.Position + new Vector2(-80, 0) : new Vector2(30, -15);
        Vector2 startP = kanako.Position;
        // The infinite shake lasts through the wind-up and is cleared when the swing starts.
        kanako.shake = float.PositiveInfinity;
        kanako.shakeIntensity = 1;
        Audio.PlaySound("snd_jump_ch1.wav");
        // The loop runs one unit past time while Min(1, …) holds the curve at its end, so the
        // final position is reached.
        for (float i = 0, time = 30; i <= time + 1; i += Main.deltaTime)
        {
            kanako.Position = Common.Beizier(startP, 40, targetP, Mathf.SmoothStep(0, 1, Mathf.Min(1, i / time)));
            yield return null;
        }
        var audio = Audio.PlaySound("snd_boost.wav");

        // IsInstanceValid also ends the wait if the audio node has been freed.
        while (GodotObject.IsInstanceValid(audio) && audio.Playing)
            yield return null;

        yield return Coroutine.Wait(30);
        kanako.shake = 0;
        kanako.anim.Play("Bat1");

        Audio.PlaySound("snd_rudebuster_swing.wav");
        Audio.PlaySound("snd_heavydamage.wav");
        CameraController.Shake(60, 2);
        var arc = GD.Load<PackedScene>("res://Objects/Particles/BatArc.tscn").Instantiate<Node2D>();
        BattleDR.current.AddChild(arc);
        arc.GlobalPosition = kanako.GlobalPosition + new Vector2(-20, 20);
        arc.ZIndex = 4096;
        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
        {
            BattleDR.current.DoDamage(actors[0], BattleDR.current.enemies[i], 0.9f, false, false, false, true);
        }

        yield return Common.Move(kanako, kanako.GlobalPosition + Vector2.Right * 20, 15, false, null, true);
        // Waits for both the text and the camera shake before the return.
        while (BattleDR.current.diag.Count != 0 || CameraController.instance.shakeTime > 0)
            yield return null;
        kanako.anim.Play("BattleIdle");
        targetP = kanako.Position;
        for (float i = 0, time = 20; i <= time + 1; i += Main.deltaTime)
        {
            kanako.Position = targetP.Lerp(startP, Mathf.SmoothStep(0, 1, Mathf.Min(1, i / time)));
            yield return null;
        }
    }
    /// <summary>
    /// Jumps onto the target in an arc and strikes with a multiplier that grows with equipment and
    /// the save's kanakoAngry value, then jumps back.
    /// </summary>
    public IEnumerator ExecutionerBlow(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(21, target) });
        int originalZ = actors[0].entity.ZIndex;
        actors[0].entity.anim.Play("Execution_Jump");
        actors[0].entity.ZIndex = 4096;
        var start = actors[0].entity.GlobalPosition;
        // The landing point is 40 px left of and 15 px above the target centre; the arc's control
        // point is 60 px above the 60% mark between start and landing.
        var targetP = target.entity.GlobalPosition + target.center + new Vector2(-40, -15);
        var middle = start.Lerp(targetP, 0.6f) + new Vector2(0, -60);
        actors[0].entity.doTrail = true;
        Audio.PlaySound("snd_jump_ch1.wav");
        for (float i = 0, time = 30; i < time; i += Main.deltaTime)
        {
            actors[0].entity.GlobalPosition = Common.Beizier(start, middle, targetP, Mathf.SmoothStep(0, 1, i / time));
            yield return null;
        }
        actors[0].entity.anim.Play("Execution");
        actors[0].entity.Shake(30, 1);
        yield return Coroutine.Wait(20);
        actors[0].entity.doTrail = false;
        actors[0].entity.anim.Play("Execution_2");
        yield return Coroutine.Wait(5);
        actors[0].entity.anim.Play("Execution_3");
        middle = target.entity.GlobalPosition + new Vector2(-25, 0);
        Audio.PlaySound("snd_rudebuster_swing.wav");
        for (float i = 0, time = 5; i < time; i += Main.deltaTime)
        {
            actors[0].entity.GlobalPosition = targetP.Lerp(middle, i / time);
            yield return null;
        }
        Main.Particle(Party.party[actors[0].internalID].hitPart, target.center, 4086, target.entity, true);
        float multiplier = 1.15f;
        if (actors[0].HasEquip(Items.IDs.MetalKanabo) > 0)
            multiplier = 1.35f;
        // The multiplier is 1.15, or 1.35 with a MetalKanabo equipped, plus kanakoAngry / 20 as a
        // float: kanakoAngry 4 with the kanabo gives 1.55.
        BattleDR.current.DoDamage(actors[0], target, multiplier + SaveFile.current.values[SaveFile.kanakoAngry] / 20f, false, true, false, true);

        Audio.PlaySound("snd_heavydamage.wav");
        CameraController.Shake(20, 4);
        yield return Coroutine.Wait(30);
        actors[0].entity.doTrail = true;
        for (float i = 0, time = 20; i < time; i += Main.deltaTime)
        {
            actors[0].entity.GlobalPosition = middle.Lerp(start, Mathf.SmoothStep(0, 1, i / time));
            yield return null;
        }
        actors[0].entity.GlobalPosition = start;
        actors[0].entity.doTrail = false;

        actors[0].entity.ZIndex = originalZ;
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }

    /// <summary>
    /// Places a bell above the target, waits, then heals it by the actor's MAGIC × 10, varied by up
    /// to ±10% and floored.
    /// </summary>
    public IEnumerator HealBell(Battlers target)
    {
        Audio.PlaySound("snd_spellcast_ch1.wav");
        BattleDR.DoDiag(new string[] { GetNarration(22, target) });
        var bellPrefab = GD.Load<PackedScene>("res://Objects/Particles/HealBell.tscn");
        var bell = bellPrefab.Instantiate<Node2D>();
        BattleDR.current.AddChild(bell);
        bell.ZIndex = 3000;
        bell.GlobalPosition = target.entity.GlobalPosition + new Vector2(0, -64);
        // The two waits add up to 120 deltaTime units before the heal starts.
        float wait = 0;
        while (wait < 30)
        {
            wait += Main.deltaTime;
            yield return null;
        }

        wait = 0;
        while (wait < 90)
        {
            wait += Main.deltaTime;
            yield return null;
        }

        // MAGIC 5 gives 50 × (0.9..1.1), so 45 to 55 after flooring; Heal runs as its own
        // coroutine and is not awaited.
        Coroutine.Start(BattleDR.Heal(target, Mathf.FloorToInt(actors[0].MAGIC * 10 * (1 + Main.RandomRange(-0.1f, 0.1f))), true, true, true, true));

        wait = 0;
        while (wait < 20)
        {
            yield return null;
            wait += Main.deltaTime;
        }

        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }

    /// <summary>
    /// Shows the soul with a shield effect at party[0] during the narration, then hides it and
    /// returns the soul to its original parent.
    /// </summary>
    public IEnumerator ShieldBarrier(Battlers target)
    {
        Audio.PlaySound("snd_spellcast_ch1.wav");
        BattleDR.DoDiag(new string[] { GetNarration(23, target) });
        // The original parent is saved so the soul can be reparented back at the end; Reparent
        // keeps the global transform both times.
        Node parent = BattleDR.current.soul.GetParent();
        BattleDR.current.soul.Reparent(BattleDR.current, true);
        BattleDR.current.soul.Visible = true;
        BattleDR.current.soul.GlobalPosition = BattleDR.current.party[0].entity.GlobalPosition + BattleDR.current.party[0].center;
        // The shield node is created only if BattleDR.current has none, and is then stored there,
        // so repeat casts reuse it.
        if (BattleDR.current.shield == null)
        {
            var shieldPrefab = GD.Load<PackedScene>("res://Objects/Particles/ShieldFx.tscn");
            var shield = shieldPrefab.Instantiate<Node2D>();
            BattleDR.current.soul.AddChild(shield);
            BattleDR.current.shield = shield;
        }
        Audio.PlaySound("snd_boost.wav", 0.9f, 1.1f);
        BattleDR.current.shield.Position = Vector2.Up;
        for (float wait = 0; wait < 100; wait += Main.deltaTime)
            yield return null;

        while (BattleDR.current.diag.Count != 0)
            yield return null;
        BattleDR.current.soul.Visible = false;
        // The shield, still a child of the soul, shrinks to 0.4 and is queued on toDelete.
        BattleDR.current.shield.Scale = Vector2.One * 0.4f;
        BattleDR.current.soul.Reparent(parent, true);
        BattleDR.current.toDelete.Add(BattleDR.current.shield);
    }
    #endregion
    #region Penny
    /// <summary>
    /// Timing minigame: a horizontal bar moves, and pressing Confirm while its X is between 69 and
    /// 89 throws the icon at the target, explodes and deals damage. There is no miss path: presses
    /// outside the window, or before the timer passes 90, are ignored and the loop runs until a
    /// hit.
    /// </summary>
    public IEnumerator PennyDeath(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(24, target) });
        var bar = GD.Load<PackedScene>("res://Objects/UI/HorizontalActbar.tscn").Instantiate<Node2D>();
        DWMenu.instance.AddChild(bar);
        bool active = true;
        float timer = 0;
        while (active)
        {
            // timer rises 100 per unit of deltaTime, so presses count only after 0.9 units have
            // passed.
            timer += Main.deltaTime * 100;

            if (timer > 90)
            {
                if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]) && bar.GlobalPosition.X > 69 && bar.GlobalPosition.X < 89)
                {
                    Audio.PlaySound("snd_spearrise_ch1.wav");
                    CameraController.Shake(20, 3);

                    Sprite2D icon = bar.GetChild(0).GetChild(1) as Sprite2D;
                    icon.Visible = true;
                    actors[0].entity.ShakeAnimChange(Entity.Animations.ReadyFax, 20, 1f);
                    icon.GlobalPosition = actors[0].center + actors[0].entity.GlobalPosition;
                    Vector2 start = icon.GlobalPosition;
                    // The landing point is the target centre offset by its first spawn point, with
                    // both coordinates negated.
                    Vector2 sPoint = target.entity.GlobalPosition + target.center +
                        Vector2.Left * target.entity.spawnPoints[0].X + Vector2.Up * target.entity.spawnPoints[0].Y;

                    for (float i = 0, time = 20; i < time; i += Main.deltaTime)
                    {
                        icon.GlobalPosition = Common.Beizier(start, Vector2.Up * 10, sPoint, i / time);

                        yield return null;
                    }
                    icon.GlobalPosition = sPoint;
                    actors[0].entity.UpdateAnim(true);
                    Audio.PlaySound("snd_metalhit.wav").Bus = "Reverb";
                    Audio.PlaySound("snd_badexplosion.wav").Bus = "Reverb";
                    Vector2 hitP = sPoint + Vector2.Down * 10;
                    Main.Particle("PennyExplosion", hitP, 4096, BattleDR.current, false);
                    var particles = Main.Particle("PennyDeathBen", sPoint - Vector2.Up * 10, 4096, BattleDR.current, false);
                    CameraController.Shake(15, 2);
                    icon.Visible = false;
                    // Waits until the PennyDeathBen particles stop emitting; if the particle is
                    // not a CpuParticles2D, the wait is skipped.
                    while (particles is CpuParticles2D cpu && cpu.Emitting)
                        yield return null;
                    for (float i = 0, time = 60; i < time; i += Main.deltaTime)
                    {
                        // Each frame, start drifts toward hitP by 60 × deltaTime until it is
                        // within 5 px; the hop arc is 60 high while start is below hitP and 50
                        // otherwise.
                        if (start.DistanceTo(hitP) > 5)
                            start = start.MoveToward(hitP, Main.deltaTime * 60);
                        icon.GlobalPosition = Common.Hop(start, sPoint, i / time, start.Y > hitP.Y ? -60 : -50);

                        yield return null;
                    }

                    // DoDamage's result is passed on to Hurt.
                    target.Hurt(BattleDR.current.DoDamage(actors[0], target, 1));
                    // A defeated target ends the loop here, skipping the return hop and leaving
                    // the icon where it landed.
                    if (target.HP == 0)
                        break;
                    CameraController.Shake(20, 3);
                    start = icon.GlobalPosition;
                    // The return hop runs Hop with negative progress toward a point 10 px left of
                    // the landing spot.
                    for (float i = 0, time = 60; i < time; i += Main.deltaTime)
                    {
                        icon.GlobalPosition = Common.Hop(start, sPoint + Vector2.Left * 10, -i / time, start.Y > hitP.Y ? -60 : -50);

                        yield return null;
                    }
                    icon.Visible = false;
                    active = false;
                    actors[0].entity.UpdateAnim(true);
                    break;
                }
            }

            yield return null;
        }
        bar.QueueFree();
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// 17 mercy, with target atkMod {2, 15} and defMod {2, -10}.
    /// </summary>
    public IEnumerator PennyBerate(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(25, target) });
        AddSpare(target, 17);
        target.atkMod = new int[] { 2, 15 };
        target.defMod = new int[] { 2, -10 };
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// With the battle's WeirdStart temp flag, the plea shows narration 26 and changes nothing.
    /// </summary>
    public IEnumerator PennyConvince(Battlers target)
    {
        if (BattleDR.current.tempFlags.Contains("WeirdStart"))
        {
            BattleDR.DoDiag(new string[1] { GetNarration(26, target) });
            while (BattleDR.current.diag.Count != 0)
                yield return null;
        }
        else
        {
            BattleDR.DoDiag(new string[1] { GetNarration(27, target) });
            // Otherwise mercy comes from Main.RandomRange(7, 15), and the target gets atkMod {3,
            // -5}.
            AddSpare(target, Main.RandomRange(7, 15));
            target.atkMod = new int[] { 3, -5 };
            while (BattleDR.current.diag.Count != 0)
                yield return null;
        }
    }
    /// <summary>
    /// The outcome depends on flags set by MopperDirt and MopperClean. Mess is checked first and
    /// gives no mercy, a target without Clean gets none either, and only a clean, un-messed target
    /// gets 50 mercy, on every use.
    /// </summary>
    public IEnumerator MopperCheer(Battlers target)
    {
        string[] text = new string[] { GetNarration(28, target), "" };
        // Waits for any earlier dialogue before queueing the two-line text.
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        if (target.internalFlags.Contains("Mess"))
        {
            target.blurbOverride = 5;
            text[1] = GetNarration(29, target);
        }
        else if (!target.internalFlags.Contains("Clean"))
        {
            text[1] = GetNarration(30, target);
        }
        else
        {
            target.blurbOverride = 6;
            AddSpare(target, 50);
            text[1] = GetNarration(31, target);
        }
        BattleDR.DoDiag(text);
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }

    /// <summary>
    /// The first dirtying adds Mess and triples MONEY; every use resets mercy to 0 and shows the
    /// hurt pose.
    /// </summary>
    public IEnumerator MopperDirt(Battlers target)
    {
        if (!target.internalFlags.Contains("Mess"))
        {
            target.internalFlags.Add("Mess");
            target.MONEY *= 3;
        }
        target.spare = 0;
        target.blurbOverride = 4;
        target.entity.anim.Play("Hurt");
        BattleDR.DoDiag(new string[2] { GetNarration(32, target), GetNarration(33, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// A messed target gets narration 34 and no mercy, as nothing here removes Mess. Otherwise the
    /// first clean adds Clean and 50 mercy, and later cleans add 15.
    /// </summary>
    public IEnumerator MopperClean(Battlers target)
    {
        if (target.internalFlags.Contains("Mess"))
        {
            target.blurbOverride = 5;
            BattleDR.DoDiag(new string[1] { GetNarration(34, target) });
        }
        else
        {
            BattleDR.DoDiag(new string[1] { GetNarration(35, target) });
            target.blurbOverride = 6;
            if (!target.internalFlags.Contains("Clean"))
            {
                target.internalFlags.Add("Clean");
                AddSpare(target, 50);
            }
            else
                AddSpare(target, 15);
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Fox
    /// <summary>
    /// 7 mercy in both cases; only the narration differs, chosen by whether mercy is under 50.
    /// </summary>
    public IEnumerator FoxPlead(Battlers target)
    {
        if (target.spare < 50)
            BattleDR.DoDiag(new string[1] { GetNarration(36, target) });
        else
            BattleDR.DoDiag(new string[1] { GetNarration(37, target) });
        AddSpare(target, 7);
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Every living party member defends and gets defMod {3, max(10, ceil(DEF × 0.33))}: DEF 20
    /// gives 10, DEF 45 gives 15.
    /// </summary>
    public IEnumerator BearingBrace(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(38, target) });
        for (int i = 0; i < BattleDR.current.party.Count; i++)
        {
            if (BattleDR.current.party[i].HP > 0)
            {
                BattleDR.current.party[i].entity.anim.Play("Defend");
                BattleDR.current.party[i].defMod = new int[] { 3, Mathf.Max(10, Mathf.CeilToInt(BattleDR.current.party[i].DEF * 0.33f)) };
            }
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Talking down gives 3 mercy and pleading (below) gives 7; both end with narration 40.
    /// </summary>
    public IEnumerator BearingTalkDown(Battlers target)
    {
        BattleDR.DoDiag(new string[2] { GetNarration(39, target), GetNarration(40, target) });
        AddSpare(target, 3);
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    public IEnumerator BearingPlead(Battlers target)
    {
        BattleDR.DoDiag(new string[2] { GetNarration(41, target), GetNarration(40, target) });
        AddSpare(target, 7);
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }

    /// <summary>
    /// For an actor other than Kanako, the result depends on mercy: under 50, nothing is added and
    /// blurb 14 shows; otherwise the target gets 3 mercy and blurb 8. With Kanako the target gets 3
    /// mercy, blurb 8, atkMod {4, -15} and defMod {4, -15}.
    /// </summary>
    public IEnumerator FoxForgive(Battlers target)
    {
        if (actors[0].id != Entity.IDs.Kanako)
        {
            if (target.spare < 50)
            {
                BattleDR.DoDiag(new string[2] { GetNarration(42, target), GetNarration(43, target) });
                target.blurbOverride = 14;
            }
            else
            {
                BattleDR.DoDiag(new string[2] { GetNarration(42, target), GetNarration(44, target) });
                target.blurbOverride = 8;
                AddSpare(target, 3);
            }
        }
        else
        {
            BattleDR.DoDiag(new string[2] { GetNarration(42, target), GetNarration(45, target) });
            target.blurbOverride = 8;
            AddSpare(target, 3);
            target.atkMod = new int[] { 4, -15 };
            target.defMod = new int[] { 4, -15 };
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Axis
    /// <summary>
    /// 4 mercy, then Main.RandomRange(0, 100) &lt;= 50 picks an attack drop and otherwise a defence
    /// drop, each {3, -10}.
    /// </summary>
    public IEnumerator AxisRequest(Battlers target)
    {
        AddSpare(target, 4);
        BattleDR.DoDiag(new string[1] { GetNarration(46, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        if (Main.RandomRange(0, 100) <= 50)
        {
            BattleDR.DoDiag(new string[1] { GetNarration(47, target) });
            target.atkMod = new int[] { 3, -10 };
        }
        else
        {
            BattleDR.DoDiag(new string[1] { GetNarration(48, target) });
            target.defMod = new int[] { 3, -10 };
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }

    /// <summary>
    /// 5 mercy, then a one-time text per actor. Kanako's first use plays AxisParadoxKanako and ends
    /// without narration 50; another actor's first use plays AxisParadoxCole and continues. Later
    /// uses show narration 50 only. KDiag and CDiag are tracked on the target.
    /// </summary>
    public IEnumerator AxisParadox(Battlers target)
    {
        AddSpare(target, 5);
        BattleDR.DoDiag(new string[1] { GetNarration(49, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        if (actors[0].id == Entity.IDs.Kanako)
        {
            if (!target.internalFlags.Contains("KDiag"))
            {
                target.internalFlags.Add("KDiag");
                TextSystem.GetText("AxisParadoxKanako");
                while (TextSystem.instance.Visible)
                    yield return null;
                yield break;
            }
        }
        else
        {
            if (!target.internalFlags.Contains("CDiag"))
            {
                target.internalFlags.Add("CDiag");
                TextSystem.GetText("AxisParadoxCole");
                while (TextSystem.instance.Visible)
                    yield return null;
            }
        }
        BattleDR.DoDiag(new string[1] { GetNarration(50, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Bell
    /// <summary>
    /// Bell acts each add 3 or 4 mercy and a {3, n} modifier pair: Cover gives the actor defMod {3,
    /// 10}, Shush gives the target defMod {3, -10}, and Ignore gives the target atkMod {3, -10}.
    /// </summary>
    public IEnumerator BellCover(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(51, target) });
        AddSpare(target, 3);
        actors[0].defMod = new int[] { 3, 10 };
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    public IEnumerator BellShush(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(52, target) });
        AddSpare(target, 3);
        target.defMod = new int[] { 3, -10 };
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    public IEnumerator BellIgnore(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(53, target) });
        AddSpare(target, 4);
        target.atkMod = new int[] { 3, -10 };
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Stapler
    /// <summary>
    /// Ends at once without any effect.
    /// </summary>
    public IEnumerator StaplerRefill(Battlers target)
    {
        yield break;
    }
    /// <summary>
    /// Pressing a stapler that is not empty gives 35 mercy and ejects a staple. The second such
    /// press also empties it, skips its attack, sets the battle temp flag StaplerEmpty and swaps
    /// its idle for Sad. Pressing an empty stapler gives 5.
    /// </summary>
    public IEnumerator StaplerPress(Battlers target)
    {
        target.entity.anim.Play("Hurt");
        target.entity.Shake(10, 1);
        if (target.internalFlags.Contains("Empty"))
        {
            AddSpare(target, 5);
            Audio.PlaySound("snd_break1.wav");
            BattleDR.DoDiag(new string[1] { GetNarration(54, target) });
        }
        else
        {
            Audio.PlaySound("snd_switchpull_n.wav");
            AddSpare(target, 35);
            Main.Particle("StapleOut", new Vector2(-10, -15), 10, target.entity, true);
            if (!target.internalFlags.Contains("Press"))
            {
                BattleDR.DoDiag(new string[1] { GetNarration(55, target) });
                target.internalFlags.Add("Press");
            }
            else
            {
                BattleDR.DoDiag(new string[1] { GetNarration(56, target) });
                target.skipAttack = true;
                target.internalFlags.Add("Empty");
                BattleDR.current.tempFlags.Add("StaplerEmpty");
                // Adds an Idle→Sad pair to replaceAnim; UpdateAnim(true) after the text refreshes
                // the animation with these settings.
                target.entity.replaceAnim.Add(new Godot.Collections.Array<Variant>() { "Idle", "Sad" });
                target.defaultIdle = Entity.Animations.Sad;
                target.spareIdle = Entity.Animations.Sad;
            }
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        target.entity.UpdateAnim(true);
    }
    /// <summary>
    /// Petting an empty stapler only shows narration 57. Otherwise a Stapler gets 50 mercy and
    /// blurb 3, a Marker gets 20 to 40 (GD.RandRange is inclusive), and any other target gets only
    /// narration and the Happy animation.
    /// </summary>
    public IEnumerator StaplerPet(Battlers target)
    {
        if (target.internalFlags.Contains("Empty"))
            BattleDR.DoDiag(new string[1] { GetNarration(57, target) });
        else
        {
            BattleDR.DoDiag(new string[1] { GetNarration(58, target) });
            target.entity.anim.Play("Happy");
            switch (target.id)
            {
                case Entity.IDs.Stapler:
                    target.blurbOverride = 3;
                    AddSpare(target, 50);
                    break;
                case Entity.IDs.Marker:
                    AddSpare(target, GD.RandRange(20, 40));
                    break;
            }
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Gear
    /// <summary>
    /// Spinning without Oil gives 15 mercy and blurb 6; after GearOil it gives 45 and blurb 3.
    /// </summary>
    public IEnumerator GearSpin(Battlers target)
    {
        if (!target.internalFlags.Contains("Oil"))
        {
            BattleDR.DoDiag(new string[1] { GetNarration(59, target) });
            AddSpare(target, 15);
            target.blurbOverride = 6;
        }
        else
        {
            target.entity.anim.Play("Happy");
            AddSpare(target, 45);
            BattleDR.DoDiag(new string[1] { GetNarration(60, target) });
            target.blurbOverride = 3;
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Oiling works once: 15 mercy, the Oil flag and blurb 2. Later uses show narration 62 only.
    /// </summary>
    public IEnumerator GearOil(Battlers target)
    {
        if (!target.internalFlags.Contains("Oil"))
        {
            AddSpare(target, 15);
            BattleDR.DoDiag(new string[1] { GetNarration(61, target) });
            target.internalFlags.Add("Oil");
            target.blurbOverride = 2;
        }
        else
            BattleDR.DoDiag(new string[1] { GetNarration(62, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Spins the actor and gives mercy to Gearzerd (40), Wrench (25) and Drill (20) enemies; others
    /// get none.
    /// </summary>
    public IEnumerator SpinSelf(Battlers target)
    {
        actors[0].entity.anim.Play("Spinning");
        bool doneDiag = false;
        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
        {
            if (BattleDR.current.enemies[i].id == Entity.IDs.Gearzerd)
            {
                // Only the first rewarded enemy plays the mercy sound.
                AddSpare(BattleDR.current.enemies[i], 40, !doneDiag);
                doneDiag = true;
                // Finding a Gearzerd sets the blurb on target, not on the Gearzerd.
                target.blurbOverride = 4;
            }
            else if (BattleDR.current.enemies[i].id == Entity.IDs.Wrench)
            {
                AddSpare(BattleDR.current.enemies[i], 25, !doneDiag);
                doneDiag = true;
            }
            else if (BattleDR.current.enemies[i].id == Entity.IDs.Drill)
            {
                AddSpare(BattleDR.current.enemies[i], 20, !doneDiag);
                doneDiag = true;
            }
        }
        BattleDR.DoDiag(new string[1] { GetNarration(63, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        actors[0].entity.anim.Play("BattleIdle");
    }
    #endregion
    #region Axis-Unique
    /// <summary>
    /// Raises the attack of each living active-party member by {3, 15 + MAGIC × 2} and shows an
    /// AtkUp particle: MAGIC 4 gives 23.
    /// </summary>
    public IEnumerator AxisAtkUP(Battlers target)
    {
        Audio.PlaySound("snd_boost.wav");
        Audio.PlaySound("snd_cardrive.wav");
        actors[0].entity.anim.Play("SpinAtk");
        // Indexed like activeParty, so fallen members leave null slots; IsInstanceValid(null) is
        // false, so the cleanup skips them.
        Node2D[] part = new Node2D[SaveFile.current.activeParty.Count];
        for (int p = 0; p < SaveFile.current.activeParty.Count; p++)
        {
            if (Party.party[SaveFile.current.activeParty[p]].HP > 0)
            {
                part[p] = Main.Particle("AtkUp", Party.party[SaveFile.current.activeParty[p]].center, 1, Party.party[SaveFile.current.activeParty[p]].entity, true) as Node2D;
                Party.party[SaveFile.current.activeParty[p]].atkMod = new int[2] { 3, 15 + actors[0].MAGIC * 2 };
            }
        }
        BattleDR.DoDiag(new string[1] { GetNarration(64, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        for (int i = 0; i < part.Length; i++)
        {
            if (GodotObject.IsInstanceValid(part[i]))
                part[i].QueueFree();
        }
    }
    /// <summary>
    /// After the narration, heals each active-party member by 30 + 10 × MAGIC (MAGIC 3 gives 60) in
    /// parallel coroutines; only the first call gets true as its last argument.
    /// </summary>
    public IEnumerator HealShower(Battlers target)
    {
        actors[0].entity.anim.Play("SpinAtk");
        Audio.PlaySound("snd_boost.wav");
        BattleDR.DoDiag(new string[1] { GetNarration(65, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
            Coroutine.Start(BattleDR.Heal(Party.party[SaveFile.current.activeParty[i]], 30 + 10 * actors[0].MAGIC, true, true, true, i == 0));
        for (float i = 0; i < 30; i += Main.deltaTime)
            yield return null;
    }
    /// <summary>
    /// Axis circles the field twice while trailing flames, then deals fire damage to every enemy
    /// and returns to the start.
    /// </summary>
    public IEnumerator HeatWave(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(66, target) });
        actors[0].entity.anim.Play("SpinAtk");
        actors[0].entity.doTrail = true;
        var start = actors[0].entity.GlobalPosition;
        // The circle's centre is partyPos[1][1] mirrored on X, relative to the battle node.
        var center = BattleDR.current.GlobalPosition + new Vector2(-BattleDR.partyPos[1][1].X, BattleDR.partyPos[1][1].Y);
        var part = Main.Particle("AxisFlame", actors[0].center, 1, actors[0].entity, true);
        float soundWait = 0;
        for (float i = 0, time = 180; i <= time; i += Main.deltaTime)
        {
            // angle runs from 0 to -720 degrees over 180 units, which is two laps.
            float angle = Mathf.DegToRad(-Mathf.Lerp(0, 720, i / time));
            // The actor chases a point on an ellipse (65 px horizontal radius, 90 px vertical,
            // shifted 40 up) at a rate of 0.1 × deltaTime per frame, so the path lags behind and
            // rounds off the target point.
            actors[0].entity.GlobalPosition = actors[0].entity.GlobalPosition.Lerp(center + new
                Vector2(Mathf.Cos(angle) * 65, Mathf.Sin(angle) * 90 - 40),
                Main.deltaTime * 0.1f);
            // The vent sound repeats every 15 units.
            if (soundWait <= 0)
            {
                Audio.PlaySound("snd_steamworks_13_vent.wav");
                soundWait = 15;
            }
            yield return null;
            soundWait -= Main.deltaTime;
        }
        var spinEnd = actors[0].entity.GlobalPosition;
        // Damage is ATK × 0.8 + MAGIC × 3, rounded: ATK 10 and MAGIC 2 give 14, and fire-weak
        // enemies take 21.
        int damage = Mathf.RoundToInt(actors[0].ATK * 0.8f + actors[0].MAGIC * 3);
        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
        {
            BattleDR.current.DoDamage(actors[0], BattleDR.current.enemies[i], 1, false, true, false, true,
                Mathf.RoundToInt(damage * (BattleDR.current.enemies[i].HasMeta(BattleDR.weakFireTag) ? 1.5f : 1f)), new() { BattleDR.fireTag });
        }
        part.QueueFree();
        for (float i = 0, time = 10; i <= time; i += Main.deltaTime)
        {
            actors[0].entity.GlobalPosition = spinEnd.Lerp(start, i / time);
            yield return null;
        }
        actors[0].entity.doTrail = false;
        actors[0].entity.GlobalPosition = start;
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Lobs a bomb at the target and, after the text, gives it defMod {3, -20 - 3 × MAGIC}: MAGIC 2
    /// gives -26.
    /// </summary>
    public IEnumerator UnnerveGas(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(67, target) });
        for (float i = 0; i < 5; i += Main.deltaTime)
            yield return null;
        Audio.PlaySound("snd_fall2.wav");
        var bomb = new Sprite2D() { Texture = GD.Load<Texture2D>("res://Sprites/Bullets/AxisBomb.tres"), ZIndex = 3000, Scale = Vector2.One * 0.75f };
        BattleDR.current.AddChild(bomb);
        var start = actors[0].entity.GlobalPosition + new Vector2(15, -25);
        var end = target.entity.GlobalPosition + target.center;
        // The arc peaks 60 px above whichever end is higher on screen.
        var mid = new Vector2(Mathf.Lerp(start.X, end.X, 0.5f), Mathf.Min(start.Y, end.Y) - 60);
        for (float i = 0, time = 60; i < time; i += Main.deltaTime)
        {
            bomb.GlobalPosition = Common.Beizier(start, mid, end, i / time);

            yield return null;
        }
        CameraController.Shake(20, 1);
        Audio.PlaySound("snd_badexplosion.wav");
        bomb.QueueFree();
        BattleDR.ShowFloatingText(Texts.common[105], target.entity.GlobalPosition + new Vector2(-20, 0));
        Main.Particle("AxisSmokeBomb", target.center, 1, target.entity, true);

        for (float i = 0; i < 30; i += Main.deltaTime)
            yield return null;
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        target.defMod = new int[] { 3, -20 + -3 * actors[0].MAGIC };
    }
    /// <summary>
    /// Sets focusAtk to the actor's posID, shakes every enemy with floating text, and gives the
    /// actor defMod {1, -15}; the siren particle is freed after the text.
    /// </summary>
    public IEnumerator AxisSiren(Battlers target)
    {
        actors[0].entity.anim.Play("SpinAtk");
        BattleDR.DoDiag(new string[] { GetNarration(68, target) });
        var part = Main.Particle("AxisSiren", new Vector2(0, -36), 1, actors[0].entity, true);
        BattleDR.current.focusAtk = actors[0].posID;

        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
        {
            BattleDR.current.enemies[i].entity.Shake(30, 2);
            BattleDR.ShowFloatingText(Texts.common[106], BattleDR.current.enemies[i].entity.GlobalPosition + new Vector2(-20, 0));
        }
        actors[0].defMod = new int[] { 1, -15 };
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        part.QueueFree();
    }

    /// <summary>
    /// Uses the wrench target on actors[1], so the act needs a second actor. With actors[1] alive:
    /// 50 mercy, actors[1] hurt and then healed by 50. With actors[1] down: 100 mercy and a 9999
    /// heal.
    /// </summary>
    public IEnumerator Wrench(Battlers target)
    {
        BattleDR.DoDiag(new string[] { GetNarration(69, target) });
        AddSpare(target, actors[1].HP > 0 ? 50 : 100);
        target.blurbOverride = 4;
        if (actors[1].HP > 0)
        {
            actors[1].entity.anim.Play("Hurt");
        }

        Vector2 gpos = target.entity.GlobalPosition;
        int zindex = target.entity.ZIndex;
        target.entity.ZIndex = 4000;
        target.entity.anim.Play("Fix");
        // While the text is open, the wrench chases a bobbing point beside actors[1] and rocks
        // around -90°; its position, rotation and ZIndex are restored afterwards.
        while (BattleDR.current.diag.Count != 0)
        {
            target.entity.GlobalPosition = target.entity.GlobalPosition.Lerp(actors[1].entity.GlobalPosition +
                new Vector2(Common.SinOverTime(0.75f, 0) * 8 + 45, -16), Main.deltaTime * 0.2f);
            target.entity.RotationDegrees = -90 + Common.SinOverTime(0.5f, 0) * 15;
            yield return null;
        }

        target.entity.anim.Play("Idle");

        target.entity.RotationDegrees = 0;
        target.entity.ZIndex = zindex;
        target.entity.GlobalPosition = gpos;
        Coroutine.Start(BattleDR.Heal(actors[1], actors[1].HP > 0 ? 50 : 9999, true, true, true, true));
    }
    /// <summary>
    /// 65 mercy, but the target's attack rises by {1, 20}.
    /// </summary>
    public IEnumerator Drill(Battlers target)
    {
        BattleDR.DoDiag(new string[] { GetNarration(70, target) });
        AddSpare(target, 65);
        target.atkMod = new int[] { 1, 20 };
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Ruler
    /// <summary>
    /// Straightening works only until the ruler is flagged Bad: before that it gives 50 mercy and
    /// blurb 4, after it blurb 6 and no mercy.
    /// </summary>
    public IEnumerator RulerStraight(Battlers target)
    {
        actors[0].entity.anim.Play("TPose");
        if (!target.internalFlags.Contains("Bad"))
        {
            BattleDR.DoDiag(new string[] { GetNarration(71, target) });
            target.blurbOverride = 4;
            AddSpare(target, 50);
        }
        else
        {
            target.blurbOverride = 6;
            BattleDR.DoDiag(new string[] { GetNarration(73, target) });
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Living party members pose; Ruler enemies get 50 mercy, a Hurt pose and blurb 4, and all
    /// others get 25.
    /// </summary>
    public IEnumerator RulerFormX(Battlers target)
    {
        for (int i = 0; i < BattleDR.current.party.Count; i++)
        {
            if (BattleDR.current.party[i].HP > 0)
                BattleDR.current.party[i].entity.anim.Play("FancyPose");
        }
        BattleDR.DoDiag(new string[] { GetNarration(102, target) });
        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
        {
            if (BattleDR.current.enemies[i].entity.id == Entity.IDs.Ruler)
            {
                BattleDR.current.enemies[i].entity.anim.Play("Hurt");
                BattleDR.current.enemies[i].blurbOverride = 4;
                AddSpare(BattleDR.current.enemies[i], 50);
            }
            else
                AddSpare(BattleDR.current.enemies[i], 25);
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Every Ruler in the battle, target included, gets 35 mercy and blurb 5. The target is flagged
    /// Bad once, tripling its MONEY, which blocks RulerStraight's mercy from then on.
    /// </summary>
    public IEnumerator RulerBad(Battlers target)
    {
        target.entity.anim.Play("Hurt");
        BattleDR.DoDiag(new string[] { GetNarration(72, target) });
        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
        {
            if (BattleDR.current.enemies[i].entity.id == Entity.IDs.Ruler)
            {
                AddSpare(BattleDR.current.enemies[i], 35);
                BattleDR.current.enemies[i].blurbOverride = 5;
            }
        }
        if (!target.internalFlags.Contains("Bad"))
        {
            target.internalFlags.Add("Bad");
            target.MONEY *= 3;
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Mimic
    /// <summary>
    /// Writes the narration straight into battleText instead of queueing it, lets the CaseMimic
    /// from the target's extras[0] run ShootACT, then clears the text and pauses briefly.
    /// </summary>
    public IEnumerator MimicShoot(Battlers target)
    {
        DWMenu.instance.battleText.Text = TextSystem.SetButtonString(GetNarration(75, target));
        DWMenu.instance.battleText.VisibleRatio = 1;

        var mimic = (target.entity.extras[0] as CaseMimic);
        var routine = Coroutine.Start(mimic.ShootACT(target));

        while (!routine.done)
            yield return null;

        DWMenu.instance.battleText.Text = "";
        for (float i = 0; i < 20; i += Main.deltaTime)
            yield return null;
    }
    /// <summary>
    /// 15 mercy with narration 74.
    /// </summary>
    public IEnumerator GenericSoothe(Battlers target)
    {
        BattleDR.DoDiag(new string[] { GetNarration(74, target) });
        AddSpare(target, 15);
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Cool Penceller
    /// <summary>
    /// GD.RandRange(77, 78) picks either narration line; the target gets 25 mercy and blurb 4.
    /// </summary>
    public IEnumerator CoolPencilCompliment(Battlers target)
    {
        BattleDR.DoDiag(new string[] { GetNarration(GD.RandRange(77, 78), target) });
        AddSpare(target, 25);
        target.blurbOverride = 4;
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// 10 mercy and blurb 6; the battle's extraTP rises by 2.
    /// </summary>
    public IEnumerator CoolPencilReal(Battlers target)
    {
        BattleDR.DoDiag(new string[] { GetNarration(79, target) });
        AddSpare(target, 10);
        target.blurbOverride = 6;
        BattleDR.current.extraTP += 2;
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    public IEnumerator CoolPencilChallenge(Battlers target)
    {
        BattleDR.DoDiag(new string[] { GetNarration(80, target), GetNarration(81, target), GetNarration(82, target) }, 
            new string[] { null, "KanakoTongue", null });
        // mercy is the no-hit mercy reward: 100 by default, 65 when the target is a Polygon. Enemies
        // of the target's type get mercy, and others get half.
        int mercy = 100;

        // CoolPenceller targets also switch to blurb 5 while keeping the default mercy.
        switch (target.id)
        {
            case Entity.IDs.Polygon:
                mercy = 65;
                break;
            case Entity.IDs.CoolPenceller:
                target.blurbOverride = 5;
                break;
        }
        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
        {
            // Each posID gets at most one entry, so an enemy that already has one keeps its old
            // value. With a Polygon target, other enemy types get 65 / 2 = 32 (integer division).
            if (BattleDR.current.noHitMercy.FirstOrDefault(x => x[0] == BattleDR.current.enemies[i].posID) == null)
                BattleDR.current.noHitMercy.Add(new int[] { BattleDR.current.enemies[i].posID, 
                    BattleDR.current.enemies[i].id == target.id ? mercy : mercy / 2 });
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Dark Root
    /// <summary>
    /// 15 mercy; the Happy animation plays once mercy is full.
    /// </summary>
    public IEnumerator DarkRootUntangle(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(85, target) });
        AddSpare(target, 15);
        if (target.spare >= 100)
            target.entity.anim.Play("Happy");
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Mercy scales with living party members: 15 each for a NineTails target, 34 each otherwise.
    /// The target gets the full amount and other DarkRoots half; with 3 alive, a non-NineTails
    /// target is offered 102 (clamped to 100) and other DarkRoots 51.
    /// </summary>
    public IEnumerator DarkRootUntangleX(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(86, target) });
        int amt = 0;
        if (target.id == Entity.IDs.NineTails)
            amt = Party.AlivePartyAmount() * 15;
        else
            amt = Party.AlivePartyAmount() * 34;
        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
        {
            if (BattleDR.current.enemies[i] == target)
                AddSpare(BattleDR.current.enemies[i], amt);
            else if (BattleDR.current.enemies[i].id == Entity.IDs.DarkRoot)
                AddSpare(BattleDR.current.enemies[i], amt / 2);
            if (BattleDR.current.enemies[i].spare >= 100)
                BattleDR.current.enemies[i].entity.anim.Play("Happy");
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Slug
    /// <summary>
    /// Plays the mercy sound but changes no mercy.
    /// </summary>
    public IEnumerator SlugRequest(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(87, target) });
        Audio.PlaySound("snd_mercyadd.wav");
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    public IEnumerator SlugSugar(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(88, target) });
        target.entity.anim.Play("Happy");
        AddSpare(target, 15);
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// 50 mercy with its sound off, as ShakeAnimChange already plays snd_damage.wav.
    /// </summary>
    public IEnumerator SlugSalt(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(89, target) });
        target.entity.ShakeAnimChange(Entity.Animations.Hurt, 10, 1, "snd_damage.wav");
        AddSpare(target, 50, false);
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Dark Blob
    /// <summary>
    /// Mercy by target type: 100 for DarkBlob, 15 for DarkWorm and DarkSentinel, 35 otherwise.
    /// Every other dark-tagged enemy that is not stunned gets 10.
    /// </summary>
    public IEnumerator BlobWiggle(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(90, target) });
        actors[0].entity.anim.Play("Wiggle");
        switch (target.id)
        {
            case Entity.IDs.DarkBlob:
                AddSpare(target, 100);
                break;
            case Entity.IDs.DarkWorm:
            case Entity.IDs.DarkSentinel:
                AddSpare(target, 15);
                break;
            default:
                AddSpare(target, 35);
                break;
        }
        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
        {
            if (!BattleDR.current.enemies[i].internalFlags.Contains(BattleDR.stunned) &&
                BattleDR.current.enemies[i] != target && BattleDR.current.enemies[i].HasMeta(BattleDR.darkTag))
                AddSpare(BattleDR.current.enemies[i], 10);
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        actors[0].entity.UpdateAnim(true);
    }
    /// <summary>
    /// Every living actor wiggles. Each enemy that is not stunned gets mercy by type: DarkWorm 50,
    /// DarkBlob 75, DarkSentinel 20, other dark-tagged 25, untagged none.
    /// </summary>
    public IEnumerator BlobWiggleX(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(91, target) });
        for (int j = 0; j < actors.Count; j++)
        {
            if (actors[j].HP > 0)
                actors[j].entity.anim.Play("Wiggle");
        }
        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
        {
            if (!BattleDR.current.enemies[i].internalFlags.Contains(BattleDR.stunned))
            {
                if (BattleDR.current.enemies[i].id == Entity.IDs.DarkWorm)
                    AddSpare(BattleDR.current.enemies[i], 50);
                else if (BattleDR.current.enemies[i].id == Entity.IDs.DarkBlob)
                    AddSpare(BattleDR.current.enemies[i], 75);
                else if (BattleDR.current.enemies[i].id == Entity.IDs.DarkSentinel)
                    AddSpare(BattleDR.current.enemies[i], 20);
                else if (BattleDR.current.enemies[i].HasMeta(BattleDR.darkTag))
                    AddSpare(BattleDR.current.enemies[i], 25);
            }
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        for (int j = 0; j < actors.Count; j++)
            actors[j].entity.UpdateAnim(true);
    }
    /// <summary>
    /// 35 mercy and atkMod {1, -7}.
    /// </summary>
    public IEnumerator BlobCompliment(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(92, target) });
        AddSpare(target, 35);
        target.atkMod = new int[] { 1, -7 };
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Honvich
    /// <summary>
    /// Waits out any attack phase, shows the defeat text, sets the room's HonvichDefeat temp flag
    /// and starts FinalizeBattle as the battle's events coroutine.
    /// </summary>
    public IEnumerator Honvich1Defeat(Battlers target)
    {
        while (BattleDR.current.state == BattleDR.State.DoAttack)
            yield return null;

        target.entity.anim.Play("Hurt");
        yield return Coroutine.Wait(30);
        yield return TextSystem.Routine("Honvich1Defeat");
        Room.current.tempFlags.Add("HonvichDefeat");

        BattleDR.current.events = Coroutine.Start(BattleDR.current.FinalizeBattle());
    }

    /// <summary>
    /// After the text, SnipperDodge is appended to the latestAct of every Snipper enemy.
    /// </summary>
    public IEnumerator SnipperDodge(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(93, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
            if (BattleDR.current.enemies[i].id == Entity.IDs.Snipper)
                BattleDR.current.enemies[i].latestAct.Add(IDs.SnipperDodge);
    }
    /// <summary>
    /// 35 mercy with narration 94.
    /// </summary>
    public IEnumerator SnipperFollow(Battlers target)
    {
        AddSpare(target, 35);
        BattleDR.DoDiag(new string[1] { GetNarration(94, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region General
    /// <summary>
    /// Fallback act. Mimic and Soapmobile, and any target with noMercy, only get narration 97;
    /// every other target gets GD.RandRange(10, 20) mercy, 10 to 20 inclusive, with narration 95.
    /// </summary>
    public IEnumerator DefaultAct(Battlers target)
    {
        switch (target.id)
        {
            default:
                if (target?.noMercy == true)
                {
                    BattleDR.DoDiag(new string[] { GetNarration(97, target) });
                    break;
                }
                AddSpare(target, GD.RandRange(10, 20));
                BattleDR.DoDiag(new string[] { GetNarration(95, target) });
                break;
            case Entity.IDs.Mimic:
            case Entity.IDs.Soapmobile:
                BattleDR.DoDiag(new string[] { GetNarration(97, target) });
                break;
        }

        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Honvich 2
    /// <summary>
    /// Honvich2 targets get three lines with a squint portrait and nothing else. Other Honvich
    /// targets are distracted, which rewards every other enemy and raises the behaviour's
    /// distractCount.
    /// </summary>
    public IEnumerator HonvichDistract(Battlers target)
    {
        // First throws if no HonvichBehavior is attached.
        var honvich = target.entity.supportBehaviors.First(x => x is HonvichBehavior) as HonvichBehavior;

        if (target.id == Entity.IDs.Honvich2)
        {
            BattleDR.DoDiag(new string[] {
            GetNarration(96, target), GetNarration(104, target), GetNarration(50, target) },
            new string[] { null, "HonvichSquint", null });
            while (BattleDR.current.diag.Count != 0)
                yield return null;
        }
        else
        {

            // The pose cycles through three animations by Main.Repeat(distractCount, 3).
            switch (Main.Repeat(honvich.distractCount, 3))
            {
                case 0:
                    actors[0].entity.anim.Play("Wiggle");
                    break;
                case 1:
                    actors[0].entity.anim.Play("Spinning");
                    break;
                case 2:
                    actors[0].entity.anim.Play("TPose");
                    break;
            }
            BattleDR.DoDiag(new string[] { GetNarration(96, target) });
            while (BattleDR.current.diag.Count != 0)
                yield return null;
            // The first three distractions play texts 1, 2 and 3 in order; later ones pick one at
            // random.
            if (honvich.distractCount == 0)
                yield return TextSystem.Routine("HonvichDistract1");
            else if (honvich.distractCount == 1)
                yield return TextSystem.Routine("HonvichDistract2");
            else if (honvich.distractCount == 2)
                yield return TextSystem.Routine("HonvichDistract3");
            else
                yield return TextSystem.Routine("HonvichDistract" + GD.RandRange(1, 3));
            int rewarded = 0;

            // Every enemy except the target gets 10 mercy, and only the first plays the sound.
            for (int i = 0; i < BattleDR.current.enemies.Count; i++)
            {
                if (BattleDR.current.enemies[i] != target)
                {
                    AddSpare(BattleDR.current.enemies[i], 10, rewarded == 0);
                    rewarded++;
                }
            }
            // The distract flag is added on each use, so it can appear several times in
            // internalFlags.
            target.internalFlags.Add(honvich.distract);
            honvich.distractCount++;
            BattleDR.DoDiag(new string[] { GetNarration(98, target) });
            while (BattleDR.current.diag.Count != 0)
                yield return null;
            SaveFile.AddFlag(SaveFile.Flags.HonvichDistracted);
        }

    }
    #endregion
    #region Pencil Rider
    /// <summary>
    /// Reticle shooting minigame: a reticle sways ±60 px around the rider while the bar runs, and
    /// Confirm fires once. A shot within 15 px of the rider's X knocks the horse away and replaces
    /// the rider with a Penceller carrying 70 mercy; a miss or a timeout plays the error sound.
    /// </summary>
    public IEnumerator RiderKnockDown(Battlers target)
    {
        actors[0].entity.anim.Play("AttackReady");
        actors[0].entity.anim.Stop();
        Sprite2D reticle = new Sprite2D()
        {
            Texture = GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/gunReticle.tres"),
            Scale = Vector2.One * 0.75f,
            ZIndex = 4000
        };
        BattleDR.current.AddChild(reticle);
        var actBar = barPrefab.Instantiate<BattleActBar>();
        DWMenu.instance.AddChild(actBar);
        actBar.Activate(0, 150);
        BattleDR.DoDiag(new string[1] { GetNarration(101, target) });
        while (actBar.currentTime > 0)
        {
            if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
            {
                actors[0].entity.anim.Play();
                // Disabling the bar freezes its currentTime above 0, so a hit skips the error
                // sound below.
                actBar.ProcessMode = Node.ProcessModeEnum.Disabled;
                Audio.PlaySound("snd_revolver_shoot.wav", 0.35f);
                Main.Particle("ShootHit", reticle.GlobalPosition, 4000, BattleDR.current, false);
                if (Mathf.Abs(target.entity.GlobalPosition.X - reticle.GlobalPosition.X) < 15)
                {
                    target.entity.anim.Play("Transform");
                    target.entity.anim.Stop();
                    target.entity.Shake(20, -1);
                    reticle.Visible = false;
                    Audio.PlaySound("snd_rudebuster_hit.wav");
                    Sprite2D horse = new Sprite2D()
                    {
                        Texture = GD.Load<Texture2D>("res://Sprites/Particles/pencellerRide.tres"),
                        GlobalPosition = target.entity.GlobalPosition,
                        ZIndex = target.entity.ZIndex
                    };
                    BattleDR.current.AddChild(horse);
                    // The horse arcs to x = 200 at the rider's height over 70 units, turning 15
                    // degrees per deltaTime unit.
                    Vector2 end = new Vector2(200, target.entity.Position.Y);
                    for (float i = 0, time = 70; i <= time; i += Main.deltaTime)
                    {
                        horse.Position = Common.Beizier(target.entity.Position, 100, end, i / time);
                        horse.RotationDegrees += 15 * Main.deltaTime;
                        yield return null;
                    }
                    horse.QueueFree();
                    Audio.PlaySound("snd_crownshrink_ch1.wav");
                    target.entity.anim.Play();
                    yield return Coroutine.Wait(60);
                    // The mercy goes to the battler returned by ReplaceEnemy, not to the old
                    // rider.
                    AddSpare(BattleDR.ReplaceEnemy(target, Entity.IDs.Penceller, true, true), 70);
                }
                else
                {
                    // A miss sets currentTime to 0, which the check after the loop reads as
                    // failure.
                    actBar.currentTime = 0;
                    yield return Coroutine.Wait(30);
                }
                break;
            }
            reticle.GlobalPosition = target.entity.GlobalPosition + target.center + Vector2.Right * Common.SinOverTime(0.35f, 0) * 60;
            yield return null;
        }
        // EndDiag is called on the way out, whether the shot hit, missed or timed out.
        BattleDR.current.EndDiag();
        actBar.QueueFree();
        reticle.QueueFree();
        if (actBar.currentTime <= 0)
        {
            Audio.PlaySound("snd_error.wav");
            yield return Coroutine.Wait(30);
        }
    }
    /// <summary>
    /// After the text, every PencellerRider gets the Graze flag.
    /// </summary>
    public IEnumerator RiderGraze(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(100, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
        {
            if (BattleDR.current.enemies[i].id == Entity.IDs.PencellerRider)
                BattleDR.current.enemies[i].internalFlags.Add("Graze");
        }
    }
    #endregion
    #region Fox Action
    /// <summary>
    /// Fades the music over 5, waits 120, plays the post-defeat text and starts FinalizeBattle as
    /// busy; lastResult is set right after starting it.
    /// </summary>
    public IEnumerator FoxlaceDefeat(Battlers target)
    {
        Audio.ChangeMusic((Audio.AudioBlock)null, 5);
        yield return Coroutine.Wait(120);
        yield return TextSystem.Routine("FoxTalkPostDefeated");
        BattleDR.current.busy = Coroutine.Start(BattleDR.current.FinalizeBattle());
        BattleDR.lastResult = BattleDR.EndState.Defeated;

    }
    /// <summary>
    /// Same sequence with the post-spare text and Spared as the result.
    /// </summary>
    public IEnumerator FoxlaceSpare(Battlers target)
    {
        Audio.ChangeMusic((Audio.AudioBlock)null, 5);
        yield return Coroutine.Wait(120);
        yield return TextSystem.Routine("FoxTalkPostSpared");
        BattleDR.current.busy = Coroutine.Start(BattleDR.current.FinalizeBattle());
        BattleDR.lastResult = BattleDR.EndState.Spared;
    }
    #endregion

    #region Ambyu
    /// <summary>
    /// Sets the battle's speedMult to 1.5 and shows a white pulse at party[0].
    /// </summary>
    public IEnumerator FocusSoulSpeed(Battlers target)
    {
        Audio.PlaySound("snd_undertale_flash.wav");
        BattleDR.current.speedMult = 1.5f;
        (Main.Particle("SoulPulseBig", BattleDR.current.party[0].entity.GlobalPosition + Vector2.Up * 20, 4096, BattleDR.current, false) as Node2D).Modulate = Main.colorWhite;
        BattleDR.DoDiag(new string[1] { GetNarration(105, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// After the text, the target gets hurtMercyFlag.
    /// </summary>
    public IEnumerator PolygonEndure(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(109, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        target.internalFlags.Add(BattleDR.hurtMercyFlag);
    }
    #endregion

    #region LegoDeer
    /// <summary>
    /// Knocks every hat off the LegoDeer behaviour in extras[3]. With at most one hat, the deer
    /// turns Meanie and loses all mercy. With more, a first removal gives 50 mercy for two hats or
    /// 100 for three, and a later one only changes the blurb.
    /// </summary>
    public IEnumerator LegoDeerRemove(Battlers target)
    {
        var head = target.entity.extras[3] as LegoDeerBehavior;
        if (head.hats.Count <= 1)
        {
            target.entity.ShakeAnimChange("Hurt", 10, 1, "snd_damage.wav");
            target.internalFlags.Add("Meanie");
            target.spare = 0;
            target.blurbOverride = 10;
        }
        else
        {
            target.entity.ShakeAnimChange("Idle", 10, 1, "snd_damage.wav");
            if (!target.internalFlags.Contains("Helped"))
            {
                target.blurbOverride = 11;
                AddSpare(target, head.hats.Count == 2 ? 50 : 100);
            }
            else
                target.blurbOverride = 18;
            target.defaultIdle = Entity.Animations.Idle;
        }

        yield return null;

        // The narration is chosen from the hat count before the list is cleared below.
        BattleDR.DoDiag(new string[] { GetNarration(head.hats.Count <= 1 ? 142 : 143, target) });

        // Each hat leaves through coroutines tied to that hat: it spins, drifts 50 px upward
        // tilted up to 30° either way, fades over 120, and frees itself when the fade ends.
        for (int i = 0; i < head.hats.Count; i++)
        {
            head.hats[i].Reparent(BattleDR.current);
            Coroutine.Start(Common.Spin(head.hats[i], 5, 120), head.hats[i]);
            Coroutine.Start(Common.Move(head.hats[i], head.hats[i].GlobalPosition +
                (Vector2.Up * 50).Rotated(Mathf.DegToRad((float)GD.RandRange(-30d, 30d))), 120, false, null, false), head.hats[i]);
            Coroutine.Start(Common.Modulate(head.hats[i], Main.colorClear, 120), head.hats[i]).onEnd +=
                head.hats[i].QueueFree;
        }
        // Helped marks that the deer was unhatted once; Heavy and Hatted are cleared along with
        // the hats.
        target.internalFlags.Add("Helped");
        target.internalFlags.Remove("Heavy");
        target.internalFlags.Remove("Hatted");
        head.hats.Clear();

        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// A Meanie deer only gets two lines and blurb 12. Otherwise the reply depends on hats: none
    /// gives blurb 17; one gives 35 mercy and blurb 6; two give 10 mercy and blurb 17; three or
    /// more reset mercy and give blurb 18.
    /// </summary>
    public IEnumerator LegoDeerCompliment(Battlers target)
    {
        if (target.internalFlags.Contains("Meanie"))
        {
            BattleDR.DoDiag(new string[2] { GetNarration(144, target), GetNarration(148, target) });
            while (BattleDR.current.diag.Count != 0)
                yield return null;
            target.blurbOverride = 12;
            yield break;
        }

        var head = target.entity.extras[3] as LegoDeerBehavior;
        // The second line is narration 145 plus the hat count, so 0 to 3 hats select 145 to 148.
        string[] text = new string[] { GetNarration(144, target), GetNarration(145 + head.hats.Count, target) };

        if (head.hats.Count == 0)
            target.blurbOverride = 17;
        else if (head.hats.Count == 1)
        {
            target.blurbOverride = 6;
            AddSpare(target, 35);
        }
        else if (head.hats.Count == 2)
        {
            target.blurbOverride = 17;
            AddSpare(target, 10);
        }
        else
        {
            target.blurbOverride = 18;
            target.spare = 0;
        }

        BattleDR.DoDiag(text);

        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Hat roulette. With three hats already, the deer refuses. Otherwise three hats cycle beside
    /// the head, and when the narration closes the hat in front drops onto the head. The first hat
    /// scores 50 mercy if it matches the hint and 25 if not; later hats only upset the deer, and a
    /// third hat makes it Meanie and Heavy with no mercy.
    /// </summary>
    public IEnumerator LegoDeerDecorate(Battlers target)
    {
        // The hatless deer's blurb is 13 + hintedHat, and the first hat's ID meta is judged
        // against this same value.
        int hintedHat = GD.RandRange(0, 2);
        var head = target.entity.extras[3] as LegoDeerBehavior;

        BattleDR.DoDiag(new string[1] { GetNarration(149, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;

        if (head.hats.Count == 3)
        {
            BattleDR.DoDiag(new string[1] { GetNarration(150, target) });
            while (BattleDR.current.diag.Count != 0)
                yield return null;
            target.blurbOverride = 9;
            yield break;
        }

        var headNode = target.entity.extras[0] as Node2D;
        BattleBlurb blurb;

        if (head.hats.Count == 0)
            blurb = target.DoBlurb(13 + hintedHat);
        else if (head.hats.Count == 1)
            blurb = target.DoBlurb(16);
        else
            blurb = target.DoBlurb(20);
        blurb.doInput = false;
        BattleDR.DoDiag(new string[1] { GetNarration(139, target) });
        var hatHolder = GD.Load<PackedScene>("res://Objects/Acts/LegoDeer/LegoDeerHatRoulette.tscn").Instantiate<Node2D>();
        BattleDR.current.AddChild(hatHolder);

        var hats = new Sprite2D[3];
        var animation = new AnimationPlayer[3];
        for (int i = 0; i < 3; i++)
        {
            hats[i] = hatHolder.GetChild(i).GetChild<Sprite2D>(0);
            animation[i] = hatHolder.GetChild(i).GetChild<AnimationPlayer>(1);
            // Each hat's animation is advanced by 0, 0.33 and 0.66 seconds and slowed to 0.65, so
            // the three are spread along the cycle.
            animation[i].Advance(i * 0.33f);
            animation[i].SpeedScale = 0.65f;
        }
        hatHolder.GlobalPosition = headNode.GlobalPosition + Vector2.Left * 130;

        // The roulette keeps turning until the player closes the narration; that moment decides
        // the hat.
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
        if (GodotObject.IsInstanceValid(blurb))
            blurb.QueueFree();
        // The chosen hat is the one with ZIndex 0 whose Y is nearest 0 in its holder; the scene
        // must keep one hat at ZIndex 0, or selected stays null.
        hats = hats.OrderBy(x => Mathf.Abs(x.Position.Y)).ToArray();
        Sprite2D selected = null;
        for (int i = 0; i < hats.Length; i++)
        {
            if (hats[i].ZIndex == 0)
            {
                selected = hats[i]; break;
            }
        }
        var gpos = selected.GlobalPosition;
        selected.Visible = false;
        selected.Reparent(BattleDR.current);
        hatHolder.QueueFree();
        selected.Modulate = Main.colorWhite;
        selected.Scale = Vector2.One;
        Coroutine routine = Coroutine.Start(Common.Move(selected, head.headTop.GlobalPosition, 50, false, gpos, true));
        // Visible is switched on after the first frame of the move, once the hat has left its old
        // spot.
        while (!routine.done)
        {
            yield return null;
            selected.Visible = true;
        }

        selected.Reparent(headNode);
        if (head.hats.Count == 0)
        {
            target.internalFlags.Add("Hatted");
            selected.GlobalPosition = head.headTop.GlobalPosition;
            // The bonus is given only for the first hat, when its ID meta matches the hat the
            // blurb hinted at (hintedHat).
            if (selected.GetMeta("ID").As<int>() == hintedHat)
            {
                Audio.PlaySound("snd_coin_ch1.wav");
                AddSpare(target, 50);
                target.blurbOverride = 7;
                target.entity.anim.Play("Happy");
                target.internalFlags.Remove("Meanie");
                BattleDR.DoDiag(new string[1] { GetNarration(151, target) });
            }
            else
            {
                Audio.PlaySound("snd_error.wav");
                AddSpare(target, 25);
                target.blurbOverride = 19;
                target.entity.anim.Play("Upset"); 
                BattleDR.DoDiag(new string[1] { GetNarration(153, target) });
                target.entity.Shake(5,1);
            }
        }
        else
        {
            // Extra hats stack 15 px apart: the second sits 15 px up, the third 30 px up.
            selected.Position = Vector2.Up * 15 * head.hats.Count;
            Audio.PlaySound("snd_grab.wav");
            target.entity.anim.Play("Upset");
            target.blurbOverride = 8;
            BattleDR.DoDiag(new string[1] { GetNarration(152, target) });
            target.entity.Shake(5, 1);
        }
        selected.Offset = new Vector2(0, -7);
        selected.RotationDegrees = 0;
        head.hats.Add(selected);
        // A third hat sets Upset as the default idle, resets mercy, adds Meanie and Heavy, and
        // sets MONEY to 30.
        if (head.hats.Count == 3)
        {
            target.defaultIdle = Entity.Animations.Upset;
            target.entity.anim.Play("Upset");
            target.spare = 0;
            target.internalFlags.Add("Meanie");
            target.internalFlags.Add("Heavy");
            target.MONEY = 30;
            target.blurbOverride = 9;
        }

        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion

    #region Spooky
    public IEnumerator SadieInterruptDay2()
    {
        BattleUT.current.ClearText();
        yield return Coroutine.Wait(120);
        Audio.ChangeMusic((AudioStream)null, 0.5f, 1, 1);
        yield return null;
        BattleUT.current.SetText("[shake level=6 rate=7]" + Texts.battleNarration[117], "June", false, true);
        while (true)
        {
            if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
            {
                if (BattleUT.current.mainText.VisibleRatio < 1)
                    BattleUT.current.mainText.VisibleRatio = 99999;
                else
                    break;
            }
            yield return null;
        }
        BattleUT.current.ClearText();
        BattleUT.current.busy = Coroutine.Start(BattleUT.current.EndBattle(BattleDR.EndState.None));
    }
    /// <summary>
    /// The spooky boss acts each show two narration lines with WaitText, then hand control back
    /// through EndUTBattleMessage.
    /// </summary>
    public IEnumerator SpookyBossTalk(Battlers target)
    {
        yield return BattleUT.current.WaitText(Texts.battleNarration[128], null, true);
        yield return BattleUT.current.WaitText(Texts.battleNarration[129], null, true);
        EndUTBattleMessage();
    }
    public IEnumerator SpookyBossPanic(Battlers target)
    {
        yield return BattleUT.current.WaitText(Texts.battleNarration[126], null, true);
        yield return BattleUT.current.WaitText(Texts.battleNarration[127], null, true);
        EndUTBattleMessage();
    }
    public IEnumerator SpookyBossTouch(Battlers target)
    {
        yield return BattleUT.current.WaitText(Texts.battleNarration[130], null, true);
        yield return BattleUT.current.WaitText(Texts.battleNarration[131], null, true);
        EndUTBattleMessage();
    }
    public IEnumerator SpookyBossIgnore(Battlers target)
    {
        yield return BattleUT.current.WaitText(Texts.battleNarration[122], null, true);
        yield return BattleUT.current.WaitText(Texts.battleNarration[123], null, true);
        EndUTBattleMessage();
    }
    public IEnumerator SpookyBossScream(Battlers target)
    {
        yield return BattleUT.current.WaitText(Texts.battleNarration[124], null, true);
        yield return BattleUT.current.WaitText(Texts.battleNarration[125], null, true);
        EndUTBattleMessage();
    }

    /// <summary>
    /// Party members after index 0 whose internalID is 1 each say one random line from 119 to 121.
    /// </summary>
    public IEnumerator SadieUTPartyActs(Battlers target)
    {
        for (int i = 1; i < BattleUT.current.party.Count; i++)
        {
            if (BattleUT.current.party[i].internalID == 1)
            {
                yield return BattleUT.current.WaitText(Texts.battleNarration[119 + GD.RandRange(0, 2)], null, true);
            }
        }
        EndUTBattleMessage();
    }
    /// <summary>
    /// Shows each line of the target's check text in turn; unlike Check, there is no stats header
    /// and the stored array is read without copying.
    /// </summary>
    public IEnumerator CheckLW(Battlers target)
    {
        BattleUT.current.soul.Visible = false;
        var text = Texts.checks[target.id];
        for (int i = 0; i < text.Length; i++)
            yield return BattleUT.current.WaitText(text[i], null, true);
        EndUTBattleMessage();
    }

    /// <summary>
    /// Closes an act message in a UT battle. Outside the ACTING state it returns to the main menu
    /// and refreshes the selected button; in every state the text is cleared later and option is
    /// reset to 1.
    /// </summary>
    private void EndUTBattleMessage()
    {
        if (BattleUT.current.state != BattleUT.State.ACTING)
            BattleUT.current.ReturnToMain();
        // CallDeferred runs ClearText at idle time rather than now.
        BattleUT.current.CallDeferred(BattleUT.MethodName.ClearText);
        BattleUT.current.option = 1;
        if (BattleUT.current.state != BattleUT.State.ACTING)
            BattleUT.current.UpdateSelectedButton();
    }

    /// <summary>
    /// Shows narration 0 when CanSpare allows and 132 otherwise; mercy and the enemy list are not
    /// changed here.
    /// </summary>
    public IEnumerator SpareLW(Battlers target)
    {
        if (target.CanSpare())
            yield return BattleUT.current.WaitText(GetNarration(0, target), null, true);
        else
            yield return BattleUT.current.WaitText(GetNarration(132, target), null, true);
        EndUTBattleMessage();
    }

    #endregion

    #region Clippy
    /// <summary>
    /// 35 mercy; the random blurb 5 or 6 is set after the text.
    /// </summary>
    public IEnumerator ClippyHelp(Battlers target)
    {
        AddSpare(target, 35);
        BattleDR.DoDiag(new string[1] { GetNarration(141,target) });

        target.entity.anim.Play("Happy");
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        target.blurbOverride = GD.RandRange(5, 6);
    }

    /// <summary>
    /// File-sorting minigame. A ClippyBox window drops in with three files and a decoy, and the
    /// blurb hints at the answer file. The file positions are shuffled, and the player steers a
    /// cursor and presses Confirm on a file before the 300-long bar runs out.
    /// </summary>
    public IEnumerator ClippySort(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(140, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        // answer is 0..2, so the fourth file (child 4) is never correct.
        int answer = GD.RandRange(0, 2);
        var window = GD.Load<PackedScene>("res://Objects/Events/ClippyBox.tscn").Instantiate<Control>();
        BattleDR.current.AddChild(window);

        window.Position = new Vector2(-115, -65);
        var pos = window.Position;
        window.Position += Vector2.Up * 200;
        var cursor = window.GetChild<Node2D>(0);
        var otherFile = window.GetChild<Node2D>(4);
        var files = new Node2D[] { window.GetChild<Node2D>(1),
            window.GetChild<Node2D>(2), window.GetChild<Node2D>(3), otherFile };

        var order = new Vector2[3];
        cursor.MoveToFront();
        bool man = false;
        bool dog = false;
        // GD.RandRange(0, 100) < 5 holds for 5 of 101 values. In that case the answer file gets a
        // different sprite region and the .inu label, and dog switches the blurb to 10 and the
        // success sound.
        if (GD.RandRange(0, 100) < 5)
        {
            (files[answer] as Sprite2D).RegionRect = new Rect2(379, 205, 14, 19);
            files[answer].GetChild<Label>(0).Text = ".inu";
            dog = true;
        }
        for (int i = 0; i < 3; i++)
        {
            order[i] = files[i].Position;
            // Each non-answer file has 2 chances in 101 to become .man, with at most one per
            // round.
            if (i != answer && !man && GD.RandRange(0,100) < 2)
            {
                (files[i] as Sprite2D).RegionRect = new Rect2(364, 205, 14, 19);
                files[i].GetChild<Label>(0).Text = ".man";
                man = true;
            }

        }
        // Sorting by fresh Guids shuffles the three positions; files[0..2] then take them in
        // order, so the decoy does not move.
        order = order.OrderBy(x => Guid.NewGuid()).ToArray();
        for (int i = 0; i < 3; i++)
            files[i].Position = order[i];
        yield return null; int selected; bool wrong = true;
        // The hint blurb is 7 + answer, or 10 in the .inu case.
        var bubble = target.DoBlurb(dog ? 10 : 7 + answer); bubble.doInput = false;
        var bar = barPrefab.Instantiate<BattleActBar>();
        BattleDR.current.AddChild(bar);
        bar.Activate(0, 300);
        selected = -1;
        BattleDR.DoDiag(new string[1] { GetNarration(139, target) });
        while (bar.currentTime > 0)
        {
            window.Position = window.Position.Lerp(pos, Main.deltaTime * 0.15f);

            // Direction input is normalised and scaled by deltaTime, so diagonal moves are no
            // faster; the cursor is clamped to the window's size.
            var axis = Main.GetDirection(DiagonalMove.DownDir.None).Normalized() * Main.deltaTime;
            cursor.Position = new Vector2(Mathf.Clamp(cursor.Position.X + axis.X, 0, window.Size.X),
                Mathf.Clamp(cursor.Position.Y + axis.Y, 0, window.Size.Y));

            if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
            {
                for (int i = 0; i < 4; i++)
                {
                    // Confirm picks the first file within 10 px; a press over empty space is
                    // ignored and the timer keeps running.
                    if (cursor.Position.DistanceTo(files[i].Position) < 10)
                    {
                        if (i == answer)
                            wrong = false;
                        selected = i;
                        break;
                    }
                }
                if (selected != -1)
                    break;
            }

            yield return null;
        }

        bubble.QueueFree(); bar.ProcessMode = Node.ProcessModeEnum.Disabled;
        Coroutine shake = null;
        // A wrong file or a timeout (selected -1) buzzes, shakes the window until it is stopped
        // below, tints the chosen file red if there is one, and resets mercy.
        if (wrong)
        {
            Audio.PlaySound("snd_buzzerwrong.wav", 1, 0.8f);
            target.entity.anim.Play("Upset");
            shake = Coroutine.Start(Common.Shake(window, 2, float.PositiveInfinity));
            if (selected != -1)
                files[selected].Modulate = Main.colorRed;
            BattleDR.DoDiag(new string[1] { GetNarration(137, target) });
            target.spare = 0;
        }
        else
        {
            Audio.PlaySound(dog ? "snd_pombark.wav" : "snd_coin_ch1.wav");
            BattleDR.DoDiag(new string[1] { GetNarration(138, target) });
            target.entity.anim.Play("Happy");
            bool doneDiag = false;
            files[selected].Modulate = Main.colorGreen;
            // A right answer gives the target 50 and other Clippies 20, with one mercy sound.
            for (int i = 0; i < BattleDR.current.enemies.Count; i++)
            {
                if (BattleDR.current.enemies[i] == target)
                {
                    AddSpare(BattleDR.current.enemies[i], 50, !doneDiag);
                    doneDiag = true;
                }
                else if (BattleDR.current.enemies[i].id == Entity.IDs.Clippy)
                {
                    AddSpare(BattleDR.current.enemies[i], 20, !doneDiag);
                    doneDiag = true;
                }
            }
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        // The shake is stopped, then the window and bar are freed a frame later.
        Coroutine.Stop(shake, true);
        yield return null;
        window.QueueFree();
        bar.QueueFree();
    }
    #endregion

    #region Sentinel
    /// <summary>
    /// Three lights swing sideways, and each Confirm freezes the next one from the top. Mercy is
    /// the average closeness of the frozen lights to centre, as a percentage.
    /// </summary>
    public IEnumerator SentinelMatch(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(154, target) });
        target.entity.anim.Stop();
        // Swing half-widths per light; light i also uses speed 0.25 × (i + 1) and phase i × 2.
        float[] dist = { 5f, 15, 20 };
        Node2D[] lights = { target.entity.extras[2] as Node2D, target.entity.extras[3] as Node2D, target.entity.extras[4] as Node2D };
        int current = 0;
        Sprite2D arrow = new Sprite2D()
        {
            Texture = GD.Load<Texture2D>("res://Sprites/Menus/Menu Sprites/ArrowRight.tres"),
            ZIndex = 4000,
            Scale = Vector2.One * 1.5f
        };
        BattleDR.current.AddChild(arrow);
        arrow.GlobalPosition = new Vector2(target.entity.GlobalPosition.X - 40, lights[0].GlobalPosition.Y);
        while (current < 3)
        {
            for (int i = 0; i < lights.Length; i++)
            {
                // Lights from index current onward keep moving; the ones before it are frozen.
                if (current < i + 1)   
                    lights[i].Position = new Vector2(Common.SinOverTime(0.25f * (i + 1), i * 2) * dist[i],
                        lights[i].Position.Y);               
            }
            if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
            {
                Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
                current += 1;
                if(current < 3)
                    arrow.GlobalPosition = new Vector2(arrow.GlobalPosition.X, lights[current].GlobalPosition.Y);
            }
            yield return null;
        }
        arrow.QueueFree();
        yield return Coroutine.Wait(30);
        float score = 0;
        for (int i = 0; i < 3; i++)
        {
            // InverseLerp(dist, 0, |x|) gives 1 at the centre and 0 at the full swing: offsets 0,
            // 7.5 and 20 give 1 + 0.5 + 0 = 1.5, so 50 mercy.
            score += Mathf.InverseLerp(dist[i], 0, Mathf.Abs(lights[i].Position.X));
        }
        AddSpare(target, (Mathf.RoundToInt(score / 3f * 100)));
        // Happy plays only if mercy is full afterwards.
        target.entity.anim.Play(target.spare == 100 ? "Happy" : "Idle");
        BattleDR.DoDiag(new string[1] { GetNarration(155, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion

    #region BunBun

    /// <summary>
    /// Battle intro for BunBun: a short wait, the intro text, then the parry soul change animation.
    /// </summary>
    public static IEnumerator BunBunIntroEvent()
    {
        yield return Coroutine.Wait(30);
        yield return TextSystem.Routine("BunBunBattleIntro");
        yield return BattleDR.ParrySoulChangeAnim(false);
    }


    #endregion
    #region General Events
    /// <summary>
    /// Ends the fight around one target: clears queued party actions, sets forceEnd, and makes
    /// every other enemy flee and leave the enemies list. When lastResult is BattleMemory, it
    /// starts EndBattleMem as busy.
    /// </summary>
    public IEnumerator OtherEnemiesFlee(Battlers target)
    {
        BattleDR.current.ClearPartyActions();
        BattleDR.current.forceEnd = true;
        Coroutine wait = null;
        // Walking backwards lets RemoveAt drop entries without skipping the next one.
        for (int i = BattleDR.current.enemies.Count - 1; i >= 0; i--)
        {

            if (BattleDR.current.enemies[i] != target)
            {
                // Only the last flee coroutine started is awaited; the wait == null argument is
                // true only for the first enemy handled, which is the last non-target one in the
                // list.
                wait = Coroutine.Start(BattleDR.current.enemies[i].entity.FleeAnim(30, null, true, false, wait == null, 7));
                BattleDR.current.enemies.RemoveAt(i);
            }
        }
        while (wait?.done == false)
            yield return null;
        if (BattleDR.lastResult == BattleDR.EndState.BattleMemory)
            BattleDR.current.busy = Coroutine.Start(EndBattleMem(target));
    }
    /// <summary>
    /// Clears the other enemies through OtherEnemiesFlee, frees rope if it is live, fades the
    /// target out and raises result entry resultAmts[4][1]. Then it ends the battle, as a won
    /// battle memory or through EndBattle with no end state.
    /// </summary>
    public IEnumerator OtherEnemiesFleeApprehend(Battlers target)
    {
        BattleDR.current.ClearPartyActions();
        BattleDR.current.forceEnd = true;
        yield return OtherEnemiesFlee(target);
        if (GodotObject.IsInstanceValid(rope))
            rope.QueueFree();
        yield return Common.Modulate(target.entity, Main.colorClear, 30);
        BattleDR.current.resultAmts[4][1]++;
        if (BattleDR.lastResult == BattleDR.EndState.BattleMemory)
        {
            BattleMemory.instance.won = true;
            BattleDR.current.busy = Coroutine.Start(EndBattleMem(target));
        }
        else
            BattleDR.current.busy = Coroutine.Start(BattleDR.current.EndBattle(BattleDR.EndState.None));
    }
    /// <summary>
    /// Same flow without the rope and fade: result entry resultAmts[5][1] is raised and the battle
    /// ends as Defeated.
    /// </summary>
    public IEnumerator OtherEnemiesFleeDefeat(Battlers target)
    {
        BattleDR.current.ClearPartyActions();
        BattleDR.current.forceEnd = true;
        yield return OtherEnemiesFlee(target);
        BattleDR.current.resultAmts[5][1]++;
        if (BattleDR.lastResult == BattleDR.EndState.BattleMemory)
        {
            BattleMemory.instance.won = true;
            BattleDR.current.busy = Coroutine.Start(EndBattleMem(target));
        }
        else
            BattleDR.current.busy = Coroutine.Start(BattleDR.current.EndBattle(BattleDR.EndState.Defeated));
    }
    #endregion
    #region Marker
    /// <summary>
    /// A skeleton leaves the target, arcs to mirrored partyPos[2][0], the first actor's flashlight
    /// flashes, and the skeleton flies off to (-160, 0). The target turns invisible and is stunned
    /// with a count of 4 and a defence drop.
    /// </summary>
    public IEnumerator MarkerFetch(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(146, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        var skeleton = GD.Load<PackedScene>("res://Objects/Events/MarkerSkeleton.tscn").Instantiate<Node2D>();
        BattleDR.current.AddChild(skeleton);
        skeleton.GlobalPosition = target.center + target.entity.GlobalPosition;
        // The target's ZIndex is raised by 100 for the act and lowered again at the end.
        target.entity.ZIndex += 100;

        for (float i = 0; i < 25; i += Main.deltaTime)
            yield return null;
        Audio.PlaySound("snd_jump_ch1.wav");
        for (float i = 0, time = 30; i <= time + 1; i += Main.deltaTime)
        {
            skeleton.RotationDegrees = Mathf.RadToDeg(skeleton.GlobalPosition.AngleToPoint(BattleDR.current.GlobalPosition + new Vector2(-BattleDR.partyPos[2][0].X, BattleDR.partyPos[2][0].Y)));
            // Start and end are recomputed every frame, so the arc follows the target and the
            // battle node if they move.
            Vector2 start = target.center + target.entity.GlobalPosition;
            float arcHeight = 100f;
            Vector2 end = BattleDR.current.GlobalPosition + new Vector2(-BattleDR.partyPos[2][0].X, BattleDR.partyPos[2][0].Y);
            float eased = Mathf.SmoothStep(0, 1, Mathf.Min(1, i / time));
            skeleton.GlobalPosition = Common.Beizier(in start, in arcHeight, in end, in eased);
            yield return null;
        }
        // Needs a child named Flashlight with an AnimationPlayer on the first actor's entity.
        actors[0].entity.GetNode<AnimationPlayer>("Flashlight").Play("Flash");
        CameraController.Shake(30, 1f);
        for (float i = 0; i < 25; i += Main.deltaTime)
            yield return null;
        var audio = Audio.PlaySound("snd_noisyterminal.wav");
        audio.Bus = "Reverb";
        Main.Particle("SkeletonGibs", target.center + target.entity.GlobalPosition);
        target.entity.Modulate = Main.colorClear;
        bool stoppedBefore = false;
        bool stunApplied = false;
        // Whether the target already had a stunned meta decides the finish: if it did, the target
        // is moved to a fixed spot by internalID in FlashIdle; if not, a move sound plays after
        // the arc.
        if (target.HasMeta(BattleDR.stunned))
            stoppedBefore = true;
        for (float i = 0, time = 60; i <= time + 1; i += Main.deltaTime)
        {
            skeleton.RotationDegrees = Mathf.RadToDeg(skeleton.GlobalPosition.AngleToPoint(BattleDR.current.GlobalPosition + new Vector2(-160, 0)));
            Vector2 start = target.center + target.entity.GlobalPosition;
            float arcHeight = 100f;
            Vector2 end = BattleDR.current.GlobalPosition + new Vector2(-160, 0);
            float eased = Mathf.SmoothStep(0, 1, Mathf.Min(1, i / time));
            skeleton.GlobalPosition = Common.Beizier(in start, in arcHeight, in end, in eased);
            // The stun lands on the frame the arc completes: meta 4, the stunned flag, lockAnim,
            // trail and defMod {1, -10}.
            if (!stunApplied && i >= time)
            {
                stunApplied = true;
                target.SetMeta(BattleDR.stunned, 4);
                target.internalFlags.Add(BattleDR.stunned);
                target.lockAnim = true;
                target.entity.doTrail = true;
                target.defMod = new int[] { 1, -10 };
                if (stoppedBefore)
                {
                    target.entity.anim.Play("FlashIdle");
                    target.entity.Position = Mathf.RoundToInt(target.internalID) switch
                    {
                        0 => Vector2.Down * 303,
                        1 => Vector2.Right * 167 + Vector2.Down * 40,
                        2 => Vector2.Down * 85,
                        _ => target.entity.Position,
                    };

                    target.entity.doTrail = false;
                }
            }
            yield return null;
        }
        if (!stoppedBefore)
            Audio.PlaySound("snd_deermove.wav", 2);
        skeleton.QueueFree();

        target.entity.ZIndex -= 100;
    }
    #endregion
    #region NineTails
    /// <summary>
    /// TV-tuning minigame. The player turns a dial toward a random target angle while the bar runs,
    /// and the static fades as the dial nears it. Ending within 10.5° succeeds, and holding within
    /// about 1° for 30 units ends early with a flat 50 mercy.
    /// </summary>
    public IEnumerator NineTailsAdjust(Battlers target)
    {
        var holder = GD.Load<PackedScene>("res://Objects/Acts/NineTails/Tv.tscn").Instantiate<Node2D>();
        BattleDR.current.AddChild(holder);
        var staticTex = holder.GetNode<Control>("StaticOverlay");
        var button = holder.GetChild<Node2D>(0);
        // Parked far off screen until Move brings it from (-61, -180) to (-61, -43).
        holder.Position = Vector2.One * 9999;
        bool dog = false;
        // About 4 rounds in 101 show Sprite2D7; otherwise one of Sprite2D2..6 shows, and 6 sets
        // dog.
        if (GD.RandRange(0, 100) <= 3)
            holder.GetNode<Node2D>("Sprite2D7").Visible = true;
        else
        {
            int img = GD.RandRange(2, 6);
            if (img == 6)
                dog = true;
            holder.GetNode<Node2D>("Sprite2D" + img).Visible = true;
        }
        // Target angle in degrees, 50..310 inclusive.
        int angle = GD.RandRange(50, 310);

        BattleDR.DoDiag(new string[] { GetNarration(156, target) });
        var blurb = target.DoBlurb(5);
        blurb.doInput = false;
        yield return Common.Move(holder, new Vector2(-61, -43), 20, true, new Vector2(-61, -180), true);

        var actBar = barPrefab.Instantiate<BattleActBar>();
        BattleDR.current.AddChild(actBar);
        actBar.Activate(0, 300);
        float count = 0; float score = 0;
        while (actBar.currentTime > 0)
        {
            // keys[2] turns the dial one way and keys[3] the other; holding keys[5] doubles the
            // rate.
            var speed = Input.IsActionPressed(Main.keys[5]) ? 2f : 1f;
            if (Input.IsActionPressed(Main.keys[2]))
                button.RotationDegrees += Main.deltaTime * -speed;
            else if (Input.IsActionPressed(Main.keys[3]))
                button.RotationDegrees += Main.deltaTime * speed;

            // score is the angle error divided by 30°, unclamped: 6° off gives 0.2 and 60° off
            // gives 2.
            score = Mathf.InverseLerp(0, 30, Mathf.Abs(Mathf.RadToDeg(Mathf.AngleDifference(button.Rotation, Mathf.DegToRad(angle)))));
            staticTex.Modulate = new Color(1, 1, 1, score);
            // count builds while the error stays under 0.035 (1.05°) and resets otherwise;
            // reaching 30 sets the 1000 marker and stops the bar loop.
            if (score < 0.035f)
            {
                count += Main.deltaTime;
                if (count >= 30)
                {
                    count = 1000; break;
                }
            }
            else
                count = 0;
            yield return null;
        }
        blurb.QueueFree();
        actBar.ProcessMode = Node.ProcessModeEnum.Disabled;
        if (score <= 0.35f)
        {
            BattleDR.DoDiag(new string[] { GetNarration(158, target) });
            target.entity.anim.Play("Happy");

            // 6° off gives 50 × 0.8 = 40 mercy, and other NineTails get at most 20 of it.
            int mercy = Mathf.RoundToInt(50f * (1f - score));
            if (count == 1000)
                AddSpare(target, 50);
            else
                AddSpare(target, mercy);
            for (int i = 0; i < BattleDR.current.enemies.Count; i++)
            {
                if (target != BattleDR.current.enemies[i] && BattleDR.current.enemies[i].id == Entity.IDs.NineTails)
                    AddSpare(BattleDR.current.enemies[i], Mathf.Min(mercy, 20));
            }
            if (dog)
                Audio.PlaySound("snd_pombark.wav");

            // The Static meta keeps 1 - score, which is 0.8 in that example.
            target.SetMeta("Static", 1 - score);
        }
        else
        {
            Audio.PlaySound("snd_error.wav");
            BattleDR.DoDiag(new string[] { GetNarration(157, target) });
        }
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        holder.QueueFree();
        actBar.QueueFree();
    }

    #endregion
    #region Pink Penceller
    /// <summary>
    /// 35 mercy, the Harder flag, forceAttack and blurb 5; Miscalculate below gives 17 mercy with
    /// Easier, a Hurt pose and blurb 6.
    /// </summary>
    public IEnumerator PinkPencellerRecalculate(Battlers target)
    {
        AddSpare(target, 35);
        BattleDR.DoDiag(new string[1] { GetNarration(159, target) });
        target.internalFlags.Add("Harder");
        target.forceAttack = true;
        target.blurbOverride = 5;

        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    public IEnumerator PinkPencellerMiscalculate(Battlers target)
    {
        AddSpare(target, 17);
        target.entity.anim.Play("Hurt");
        BattleDR.DoDiag(new string[1] { GetNarration(160, target) });
        target.internalFlags.Add("Easier");
        target.forceAttack = true;
        target.blurbOverride = 6;

        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion

    #region Syrup
    /// <summary>
    /// Wiggles at double speed. Without a syrupMode node, only two lines are shown; with one, the
    /// node is freed, the field cleared and the Syrup temp flag removed. Speed returns to 1 after
    /// the text.
    /// </summary>
    public IEnumerator SyrupShakeOff(Battlers target)
    {
        actors[0].entity.anim.Play("Wiggle");
        actors[0].entity.anim.SpeedScale = 2;
        if (BattleDR.current.syrupMode == null)
            BattleDR.DoDiag(new string[] { GetNarration(161, target), GetNarration(162, target) });
        else
        {
            actors[0].entity.Shake(30, 3);
            BattleDR.current.syrupMode.QueueFree();
            BattleDR.current.syrupMode = null;
            BattleDR.DoDiag(new string[1] { GetNarration(163, target) });
            Audio.PlaySound("snd_mercyadd.wav");
            BattleDR.current.tempFlags.Remove("Syrup");
        }

        while (BattleDR.current.diag.Count != 0)
            yield return null;
        actors[0].entity.anim.SpeedScale = 1;
    }
    /// <summary>
    /// Sets attackOverride 5 on the target and plays the mercy sound without changing mercy.
    /// </summary>
    public IEnumerator SyrupAskHeal(Battlers target)
    {
        BattleDR.DoDiag(new string[1] { GetNarration(164, target) });
        target.attackOverride = 5;
        Audio.PlaySound("snd_mercyadd.wav");

        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion

    #region Toaster
    /// <summary>
    /// Adds percent to the target's hotGimmick meta, clamped to 0..100, with a shake, sounds and
    /// red floating text, then calls UpdateHeat.
    /// </summary>
    public static void AddHeat(Battlers target, float percent)
    {
        target.entity.Shake(10, 2);
        Audio.PlaySound("snd_damage.wav");
        target.SetMeta(BattleDR.hotGimmick, Mathf.Clamp(target.GetMeta(BattleDR.hotGimmick, 0f).As<float>() + percent, 0, 100));
        Audio.PlaySound("snd_mercyadd.wav");
        // The text shows the requested amount: 90 heat plus 15 ends at 100 yet shows +15%.
        BattleDR.ShowFloatingText("+" + Mathf.Min(percent, 100) + "%", target.entity.GlobalPosition + Vector2.Left * 10, Main.colorRed);
        target.UpdateHeat();
    }
    /// <summary>
    /// Summons Chujin for one of three random outcomes, then sends him away, sets the Chujin temp
    /// flag and calls EndDiag instead of waiting for the narration.
    /// </summary>
    public IEnumerator ChujinAct(Battlers target)
    {
        BattleDR.DoDiag(new string[] { GetNarration(167, target) });
        // Duplicates weight the draw: heal and bomb each 2 in 5, buff 1 in 5.
        int[] outcomes = new[] { 0, 0, 1, 1, 2 };
        int outcome = outcomes[GD.RandRange(0, outcomes.Length - 1)];
        // Until the Chujin temp flag has been set by an earlier run of this act, the outcome is
        // the bomb.
        if (!BattleDR.current.tempFlags.Contains("Chujin"))
            outcome = 1;
        var chujin = Entity.Create(Entity.IDs.Chujin, BattleDR.current.GlobalPosition + Vector2.Left * 200,
            BattleDR.current, Entity.Direction.South);
        chujin.animMod = Entity.AnimMods.DW;
        // One frame passes before the collider, ZIndex and facing are set on the new entity.
        yield return null;
        chujin.collider.Disabled = true;
        chujin.ZIndex = BattleDR.current.party[0].entity.ZIndex + 1;
        chujin.FlipSprite(true);
        chujin.anim.Play("SideRunDW");


        switch (outcome)
        {
            case 0:
                // Outcome 0 switches to the party member with the lowest HPPercent and heals them
                // by 50.
                target = BattleDR.current.party.OrderBy(x => x.HPPercent()).ToArray()[0];
                yield return chujin.WaitAutoMove(target.entity.GlobalPosition + Vector2.Left * 30 + Vector2.Down, 1,
                    Entity.Animations.Run, Entity.Animations.Idle);
                chujin.anim.Play("Item");
                Audio.PlaySound("snd_item_ch1.wav");
                yield return Coroutine.Wait(40);
                target.Heal(50);
                chujin.anim.Play("SideIdleDW");
                yield return Coroutine.Wait(40);
                break;
            case 1:
                yield return chujin.WaitAutoMove(BattleDR.current.GlobalPosition + Vector2.Left * 50, 1,
                    Entity.Animations.Run, Entity.Animations.Idle);
                chujin.ShakeAnimChange("Toss1", 10, 1, "snd_grab.wav");
                Sprite2D bomb = new Sprite2D()
                {
                    Texture = GD.Load<Texture2D>("res://Sprites/Bullets/AxisBomb.tres"),
                    ZIndex = 4000,
                    Scale = Vector2.One * 0.5f
                };
                BattleDR.current.AddChild(bomb);
                bomb.GlobalPosition = chujin.GlobalPosition + new Vector2(-7, -36);
                yield return Coroutine.Wait(40);
                chujin.ShakeAnimChange("Toss2", 10, 1, "snd_heavyswing.wav");
                var start = chujin.GlobalPosition + new Vector2(15, -25);
                var end = target.entity.GlobalPosition + Vector2.Up * 40;
                for (float i = 0, time = 50; i < time; i += Main.deltaTime)
                {
                    bomb.GlobalPosition = Common.Beizier(start, 50, end, i / time);
                    yield return null;
                }
                var gpos = bomb.GlobalPosition;
                var explosion = CommonEvents.BadExplosion(gpos, 1, BattleDR.current, 20, 2);
                explosion.ZIndex = 4000; explosion.ProcessMode = Node.ProcessModeEnum.Always;
                bomb.QueueFree();
                // The bomb hits the act's target for 50 damage tagged fire and pierce, with no
                // attacker.
                BattleDR.current.DoDamage(null, target, 1, false, false, true, true, 50, new() { BattleDR.fireTag, BattleDR.pierceTag });
                yield return Coroutine.Wait(30);
                break;
            case 2:
                // Outcome 2 works on party[2]: alive, it gets atkMod {3, 30} and defMod {3, 20};
                // down, it is healed by twice its MAXHP.
                target = BattleDR.current.party[2];
                yield return chujin.WaitAutoMove(target.entity.GlobalPosition + Vector2.Left * 30 + Vector2.Down, 1,
                    Entity.Animations.Run, Entity.Animations.Idle);
                Audio.PlaySound("mus_alphysfix.ogg", 1, 1.2f);
                target.entity.ShakeAnimChange("Hurt", 10, 1, "snd_wing_ch1.wav");
                chujin.anim.Play("Fix");
                chujin.ZIndex = 4000;
                yield return Coroutine.Wait(40);
                if (target.HP > 0)
                {
                    target.atkMod = new[] { 3, 30 }; target.defMod = new[] { 3, 20 };
                    Audio.PlaySound("snd_cardrive.wav");
                    BattleDR.ShowFloatingText(Texts.common[195], target.entity.GlobalPosition);
                    BattleDR.ShowFloatingText(Texts.common[196], target.entity.GlobalPosition + Vector2.One * 10);
                }
                else
                {
                    target.Heal(target.MAXHP * 2);
                }
                target.entity.anim.Play("BattleIdle");
                chujin.anim.Play("SideIdleDW");
                yield return Coroutine.Wait(40);
                break;
            case 3:
                yield return chujin.WaitAutoMove(BattleDR.current.GlobalPosition + Vector2.Left * 50, 1,
                    Entity.Animations.Run, Entity.Animations.Idle);
                if (!target.internalFlags.Contains("Overheat"))
                    goto case 1;
                break;
        }
        chujin.anim.Play("SideRunDW");
        chujin.FlipSprite(false);
        yield return chujin.WaitAutoMove(BattleDR.current.GlobalPosition + Vector2.Left * 200, 1.5f,
            Entity.Animations.Run, Entity.Animations.Idle);
        chujin.QueueFree();
        BattleDR.current.tempFlags.Add("Chujin");
        // Nothing in this act waits on diag, so EndDiag is called here after Chujin leaves.
        BattleDR.current.EndDiag();
    }
    /// <summary>
    /// Small heat bump of 5..15; TosterHeatTeam below adds 40..45.
    /// </summary>
    public IEnumerator TosterHeatSolo(Battlers target)
    {
        BattleDR.DoDiag(new string[] { GetNarration(165, target) });
        AddHeat(target, GD.RandRange(5, 15));
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    public IEnumerator TosterHeatTeam(Battlers target)
    {
        BattleDR.DoDiag(new string[] { GetNarration(166, target) });
        AddHeat(target, GD.RandRange(40, 45));
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Overheat: the particles in extras[1..3] start and keep processing, the toaster shakes twice,
    /// DEF drops to 0 and the overheat tag is set. Then battle text 1 is forced.
    /// </summary>
    public IEnumerator TosterOverheat(Battlers target)
    {
        target.entity.anim.Play("Hurt_2");
        for (int i = 1; i <= 3; i++)
        { 
            (target.entity.extras[i] as CpuParticles2D).Emitting = true;
            target.entity.extras[i].ProcessMode = Node.ProcessModeEnum.Always;
        }
        for (int i = 0; i < 2; i++)
        {
            Audio.PlaySound("snd_damage.wav");
            target.entity.Shake(20, 3);
            yield return Coroutine.Wait(30);
        }

        target.defaultIdle = Entity.Animations.Sad;
        // Calling an iterator method only builds it. nextTurn later runs TosterCooldown, which
        // just queues TosterCooldown2, so the cooldown happens one turn after that.
        target.nextTurn = TosterCooldown(target);
        target.DEF = 0;
        target.internalFlags.Add(BattleDR.overheatTag);
        BattleDR.current.forceMes = 1;
        BattleDR.current.GetNextBattleText();    
    }
    public IEnumerator TosterCooldown(Battlers target)
    {
        target.nextTurn = TosterCooldown2(target);
        yield break;
    }
    /// <summary>
    /// Cooldown: idle and heat are reset, the overheat tag is removed, DEF is set to 150, the
    /// particles stop, and the sprite tint fades to white over 100 units; battle text 11 is forced
    /// afterwards.
    /// </summary>
    public IEnumerator TosterCooldown2(Battlers target)
    {
        target.defaultIdle = Entity.Animations.Idle;
        target.entity.ShakeAnimChange("CoolDown", 1000, 2, "snd_wing_ch1.wav");
        Audio.PlaySound("snd_steamworks_13_vent.wav", 1, 0.9f).Bus = Audio.reverbBus;
        target.SetMeta(BattleDR.hotGimmick, 0f);
        target.internalFlags.Remove(BattleDR.overheatTag);
        target.DEF = 150;
        var ogCol = target.entity.sprite.Modulate;
        for (int i = 1; i <= 3; i++)
        {
            (target.entity.extras[i] as CpuParticles2D).Emitting = false;
        }
        for (float i = 0, time = 100; i <= time; i += Main.deltaTime)
        {
            target.entity.sprite.Modulate = ogCol.Lerp(Main.colorWhite, i / time);
            yield return null;
        }
        target.entity.shake = 0; target.entity.sprite.Modulate = Main.colorWhite;
        yield return Coroutine.Wait(30);
        BattleDR.current.forceMes = 11;
    }
    #endregion

    #region Gancho
    /// <summary>
    /// Sets the battle temp flag Struggle and shows three lines; GanchoGrasp does the same with
    /// Grasp.
    /// </summary>
    public IEnumerator GanchoStruggle(Battlers target)
    {
        BattleDR.current.tempFlags.Add("Struggle");
        BattleDR.DoDiag(new string[] { GetNarration(168, target), GetNarration(169, target), GetNarration(170, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    public IEnumerator GanchoGrasp(Battlers target)
    {
        BattleDR.current.tempFlags.Add("Grasp");
        BattleDR.DoDiag(new string[] { GetNarration(174, target), GetNarration(175, target), GetNarration(176, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    public IEnumerator GanchoRemember(Battlers target)
    {
        // Mercy is a roll of 5..11 plus the turn number, capped at 15: a roll of 9 on turn 3 gives
        // 12.
        AddSpare(target, Mathf.Min(GD.RandRange(5, 11) + BattleDR.current.turn, 15));
        BattleDR.DoDiag(new string[] { GetNarration(171, target), GetNarration(172, target), GetNarration(173, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }

    /// <summary>
    /// Boosts for the actor: ToughOut gives defMod {4, 10} and Focus atkMod {4, 20}; SpeedUp sets
    /// speedMult to 1.5.
    /// </summary>
    public IEnumerator GanchoToughOut(Battlers target)
    {
        Audio.PlaySound("snd_boost.wav");
        actors[0].defMod = new[] { 4, 10 };
        BattleDR.DoDiag(new string[] { GetNarration(177, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    public IEnumerator GanchoFocus(Battlers target)
    {
        Audio.PlaySound("snd_boost.wav");
        actors[0].atkMod = new[] { 4, 20 };
        BattleDR.DoDiag(new string[] { GetNarration(178, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    public IEnumerator GanchoSpeedUp(Battlers target)
    {
        Audio.PlaySound("snd_boost.wav");
        BattleDR.current.speedMult = 1.5f;
        BattleDR.DoDiag(new string[] { GetNarration(179, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion

    #region Joe
    /// <summary>
    /// Each living party member gets atkMod {4, 20} and defMod {4, 10}.
    /// </summary>
    public IEnumerator JoeDrinkAtk(Battlers target)
    {
        Audio.PlaySound("snd_boost.wav");
        for (int i = 0; i < BattleDR.current.party.Count; i++)
        {
            if (BattleDR.current.party[i].HP > 0)
            {
                BattleDR.current.party[i].atkMod = new[] { 4, 20 };
                BattleDR.current.party[i].defMod = new[] { 4, 10 };
            }
        }
        BattleDR.DoDiag(new string[] { GetNarration(183, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    public IEnumerator JoeDrinkSpd(Battlers target)
    {
        Audio.PlaySound("snd_boost.wav");
        BattleDR.current.speedMult = 1.5f;
        BattleDR.DoDiag(new string[] { GetNarration(182, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }

    /// <summary>
    /// Full mercy and a random blurb 4 or 5.
    /// </summary>
    public IEnumerator CoffeeMinionAct(Battlers target)
    {
        AddSpare(target, 100);
        target.blurbOverride = GD.RandRange(4, 5);
        BattleDR.DoDiag(new string[] { GetNarration(180, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }

    /// <summary>
    /// Every CoffeeMinion gets full mercy, and their blurbs alternate 4, 5, 4, 5 in list order.
    /// </summary>
    public IEnumerator CoffeeMinionActX(Battlers target)
    {
        int offset = 0;
        for (int i = 0; i < BattleDR.current.enemies.Count; i++)
        {
            if (BattleDR.current.enemies[i].id == Entity.IDs.CoffeeMinion)
            {
                AddSpare(BattleDR.current.enemies[i], 100);
                BattleDR.current.enemies[i].blurbOverride = offset + 4;
                offset++;
                if (offset > 1)
                    offset = 0;
            }
        }
        BattleDR.DoDiag(new string[] { GetNarration(181, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    #endregion
    #region Joe-unique
    /// <summary>
    /// Whistles in a CoffeeMinion at mirrored partyPos[2][0], or at partyPos[2][2] if the first
    /// enemy is already a minion. In that case it is added at the end of the enemies list,
    /// otherwise at the front. It slides in from 300 px to the right, and the act needs at least
    /// one enemy present.
    /// </summary>
    public IEnumerator JoeSummonMinion(Battlers caller)
    {
        Audio.PlaySound("whistle.wav", 0.8f, 0.9f);
        caller.entity.anim.Play("Whistle");
        var flip = new Vector2(-1, 1);   
        Vector2 start = BattleDR.partyPos[2][0] * flip;
        if (BattleDR.current.enemies[0].id == Entity.IDs.CoffeeMinion)
            start = BattleDR.partyPos[2][2] * flip;
        var minion = BattleDR.NewEnemy(Entity.IDs.CoffeeMinion, start);
        if (BattleDR.current.enemies[0].id == Entity.IDs.CoffeeMinion)
            BattleDR.current.enemies.Add(minion);
        else
            BattleDR.current.enemies.Insert(0, minion);
        minion.startPos = start;
        minion.entity.ZIndex = caller.entity.ZIndex - 1;
        yield return Common.Move(minion.entity, start, 50, true, start + Vector2.Right * 300, false);
        caller.entity.anim.Play("BattleIdle");
    }
    #endregion
    #region BunBun
    public IEnumerator BunBunPlead(Battlers target)
    {
        AddSpare(target, 15);
        target.atkMod = new[] { 2, -10 };
        BattleDR.DoDiag(new string[] { GetNarration(184, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
    }
    /// <summary>
    /// Two-stage talk. Stage one (no R1 flag): answer 0 sets R1, and any other answer plays the
    /// fail text and sets Reason. Stage two: answer 1 plays a scene, gives 45 mercy and sets the
    /// BunBunTalkedDown save flag, while any other answer fails; Reason is set either way. A failed
    /// stage one leaves R1 unset, so the next try starts at stage one again.
    /// </summary>
    public IEnumerator BunBunReason(Battlers target)
    {
        BattleDR.DoDiag(new string[] { GetNarration(185, target) });
        while (BattleDR.current.diag.Count != 0)
            yield return null;
        
        if (!BattleDR.current.tempFlags.Contains("R1"))
        {
            yield return TextSystem.Routine("BunBunReason1");
            if (TextSystem.lastPrompt == 0)
                BattleDR.current.tempFlags.Add("R1");
            else
            {
                yield return TextSystem.Routine("BunBunReasonFail");
                BattleDR.current.tempFlags.Add("Reason");
            }
        }
        else
        {
            yield return TextSystem.Routine("BunBunReason2");
            if (TextSystem.lastPrompt == 1)
            {
                yield return Coroutine.Wait(30);
                Audio.PlaySound("snd_smallswing.wav");
                BattleDR.current.party[1].entity.anim.Play("BattleEnd");
                BattleDR.current.party[1].entity.anim.Advance(99);
                yield return Coroutine.Wait(50);
                Audio.PlaySound("snd_smallswing.wav");
                BattleDR.current.party[0].entity.anim.Play("BattleEnd");
                BattleDR.current.party[0].entity.anim.Advance(99);
                yield return Coroutine.Wait(50);
                yield return TextSystem.Routine("BunBunReason2B2");
                AddSpare(target, 45);
                SaveFile.AddFlag(SaveFile.Flags.BunBunTalkedDown);
            }
            else
                yield return TextSystem.Routine("BunBunReasonFail");
            BattleDR.current.tempFlags.Add("Reason");
        }
        yield return Coroutine.Wait(30);
    }
    #endregion
    /// <summary>
    /// Act-bar scene shared by the timed acts, each of which instantiates and frees its own copy;
    /// static initialisers load it when the Acts type is first used.
    /// </summary>
    public static readonly PackedScene barPrefab = GD.Load<PackedScene>("res://Objects/UI/SpActBar.tscn");
    /// <summary>
    /// Lasso scene instantiated by WormPull.
    /// </summary>
    static readonly PackedScene lassoPrefab = GD.Load<PackedScene>("res://Objects/Props/Lasso.tscn");
}
