/*
 * Runs a room's scripted scenes around a memory minigame and the characters near it, each as a
 * coroutine started through Main.inEvent, Coroutine.Start or CommonEvents.DoEvent. EventBeforeGame
 * picks the scene from save flags and the crashout field. EndGame is called after a round: it
 * updates streak, losses and crashout and starts GameEndEvent on a win, so a loss changes only
 * what the next EventBeforeGame call plays. The scenes move nodes by lerping between stored
 * positions as time advances by Main.deltaTime, and read the chosen reply from
 * TextSystem.lastPrompt after a dialogue box closes.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;

public partial class PenGuyEvents : Node2D
{
    /// <summary>
    /// Slots 0 to 3 are used: [0] and [1] are freed by the crashout scene, [1] also by
    /// YellowPaintEvent, [2] is knocked back and freed in PenniltonEvent, and [3] only turns to
    /// look.
    /// </summary>
    [Export] private Entity[] entities;
    /// <summary>
    /// Slots 0 to 6 are read as walk targets and as the end point of the escape jump, so all seven
    /// must be assigned.
    /// </summary>
    [Export] public Node2D[] markers;
    /// <summary>
    /// [0] is slid away by SlideStall or freed in the crashout, [1] must be a Sprite2D whose first
    /// child is a Control, and [2] is freed only if it still exists.
    /// </summary>
    [Export] private Node2D[] objects;
    [Export] private MemoryGame memoryGame;
    [Export] Texture2D brokenTex;
    /// <summary>
    /// Counts wins in a row, but only after PenGuyReturn is set. Any loss resets it to zero.
    /// </summary>
    int streak = 0;
    /// <summary>
    /// Counts every loss since this node was created. Nothing here resets it.
    /// </summary>
    int losses = 0;
    /// <summary>
    /// 0 plays the minigame, 1 queues KanakoCrashout, 2 queues KanakoConvince. KanakoCrashout sets
    /// it to -1 so neither scene fires again.
    /// </summary>
    int crashout = 0;
    /// <summary>
    /// Checks in priority order: game already beaten, first talk not yet held, a queued crashout
    /// scene, and otherwise the minigame prompt.
    /// </summary>
    public void EventBeforeGame()
    {
        if (SaveFile.current.flags.Contains(SaveFile.Flags.BeatMemoryGame))
        {
            TextSystem.GetText("PenGuy3");
            Player.instance.canInput = false;
            return;
        }

        if (!SaveFile.current.flags.Contains(SaveFile.Flags.PenGuyFirstTalk))
        {
            // This runs only once, because PenGuyFirstTalk sets PenGuyFirstTalk at its end.
            Main.inEvent = Coroutine.Start(PenGuyFirstTalk());
            return;
        }

        // After KanakoConvince, crashout stays 2. The BeatMemoryGame flag it sets makes the first
        // check return early, so the scene does not repeat.
        if (crashout == 2)
        {
            CommonEvents.DoEvent(KanakoConvince());
        }
        else if (crashout == 1)
        {
            CommonEvents.DoEvent(KanakoCrashout());
        }
        else
            Main.inEvent = Coroutine.Start(PenGuyMinigame());
    }

    /// <summary>
    /// Each dialogue box must close before the next one opens. Both flags are added only after the
    /// second box closes.
    /// </summary>
    IEnumerator PenGuyFirstTalk()
    {
        var key = "PenGuy1";
        TextSystem.GetText(key);
        while (TextSystem.instance.Visible)
            yield return null;

        key = "PenGuy2";
        TextSystem.GetText(key);
        while (TextSystem.instance.Visible)
            yield return null;

        SaveFile.AddFlag(SaveFile.Flags.PenGuyFirstTalk);
        SaveFile.AddFlag(SaveFile.Flags.KanakoMemoryGameRoomBefore);
    }

    /// <summary>
    /// The party walks to markers[1] and then markers[0]. The game then counts as beaten through
    /// the two flags, without a win.
    /// </summary>
    IEnumerator KanakoConvince()
    {
        Party.MoveTo([markers[1].GlobalPosition, markers[0].GlobalPosition],
        1.5f, false, Entity.Direction.North);

        while (!Party.IsStopped())
            yield return null;

        yield return TextSystem.Routine("KanakoConvince1");

        SaveFile.AddFlag(SaveFile.Flags.BeatMemoryGame);
        SaveFile.AddFlag(SaveFile.Flags.PenGuyDebt);
        yield return SlideStall();
    }

    IEnumerator KanakoCrashout()
    {
        // Set before the first yield, so starting the talk again during or after this scene does
        // not queue it a second time.
        crashout = -1;

        var kanako = Player.instance.followers[0];
        Audio.ChangeMusic(null, 2f);
        Party.MoveTo([markers[1].GlobalPosition, markers[0].GlobalPosition],
        1.5f, false, Entity.Direction.North);

        while (!Party.IsStopped())
            yield return null;

        // With no camera target or follow node, the camera stays still while the shake and the
        // knock-back play.
        CameraController.instance.target = null;
        CameraController.instance.follow = null;
        yield return Coroutine.Wait(30);
        yield return TextSystem.Routine("KanakoAngry1");

        // Reply 0 takes the violent branch. Any other reply takes the calmer abort branch.
        if (TextSystem.lastPrompt == 0)
        {
            entities[3].LookAt(Entity.Direction.North);
            kanako.anim.Play("FrontSwingReady");
            kanako.anim.Stop(false);
            // Slot 0 holds the player's position and slot 1 Kanako's, as the loop below uses them.
            // The array is later reused as start and end points for entities[0].
            var positions = Party.GetPositions();
            var targetPoints = new Vector2[]
            {
                Player.entity.GlobalPosition + new Vector2(40, 20),
                objects[0].GlobalPosition + Vector2.Down * 20
            };
            Player.entity.LookAt(Entity.Direction.East);
            float time = 0f;
            const float targetTime = 20;
            // If Main.deltaTime is 1 per frame, this runs 21 frames with interpolants 0, 0.05 and
            // so on up to 1. Both characters therefore reach their targets on the same frame.
            while (time <= targetTime)
            {
                float interpolant = Mathf.Min(time / targetTime, 1);
                Player.entity.GlobalPosition = positions[0].Lerp(targetPoints[0], interpolant);
                kanako.GlobalPosition = positions[1].Lerp(targetPoints[1], interpolant);
                yield return null;
                time += Main.deltaTime;
            }

            // Play with no name resumes the swing-ready animation that was stopped above.
            kanako.anim.Play();
            yield return Coroutine.Wait(60);
            Audio.PlaySound("snd_explosion.wav");
            kanako.anim.Play("FrontSwing");
            var hitEffect = (Node2D)Main.Particle("KanakoHit", objects[0].GlobalPosition + Vector2.Up * 30, 100, Room.current);
            hitEffect.Scale = Vector2.One * 1.5f;
            Player.entity.anim.Play("Hurt");
            Player.entity.sprite.FlipH = true;
            CameraController.Shake(30, 1);
            // Turning the region off draws the broken texture whole, instead of clipped to the old
            // sprite's region.
            var spr = (Sprite2D)objects[1];
            spr.Texture = brokenTex;
            spr.RegionEnabled = false;
            objects[1].GetChild<Control>(0).Visible = false;
            // Moving entities[0] under the room node detaches it from its old parent, so the
            // slides below move it in room space.
            entities[0].Reparent(Room.current);
            entities[0].anim.Play("Surprise");
            entities[3].anim.Play("Surprise");
            // The slide is linear: 100 units left over 10 time units.
            positions[0] = entities[0].GlobalPosition;
            positions[1] = positions[0] + Vector2.Left * 100;
            time = 0;
            float duration = 10;
            while (time < duration)
            {
                entities[0].GlobalPosition = positions[0].Lerp(positions[1], time / duration);
                yield return null;
                time += Main.deltaTime;
            }

            yield return Coroutine.Wait(60);
            var explosion = (Node2D)Main.Particle("BadExplosion", objects[1].GlobalPosition + Vector2.Up * 30, 0, Room.current);
            explosion.Scale = Vector2.One * 1.5f;
            // The object at objects[0] vanishes as the explosion plays over objects[1].
            objects[0].QueueFree();
            yield return Coroutine.Wait(60);
            kanako.animMod = Entity.AnimMods.Weird;
            Party.LookAt(Entity.Direction.East);
            yield return Coroutine.Wait(30);
            entities[0].anim.Play("Idle");
            yield return TextSystem.Routine("KanakoAngry2");
            entities[3].LookAt(Entity.Direction.East);
            positions[0] = entities[0].GlobalPosition;
            positions[1] = positions[0] + Vector2.Left * 200;
            time = 0;
            duration = 40;

            // SmoothStep eases both ends of the 200-unit slide. At 20 of 40 time units the weight
            // is exactly 0.5.
            while (time < duration)
            {
                entities[0].GlobalPosition = positions[0].Lerp(positions[1], Mathf.SmoothStep(0, 1, time / duration));
                yield return null;
                time += Main.deltaTime;
            }

            yield return Coroutine.Wait(30);
            entities[0].QueueFree();
            // YellowPaintEvent frees entities[1], so it may already be gone. objects[2] is guarded
            // the same way.
            if (IsInstanceValid(entities[1]))
                entities[1].QueueFree();
            if (IsInstanceValid(objects[2]))
                objects[2].QueueFree();
            kanako.LookAt(Entity.Direction.North);
            yield return TextSystem.Routine("KanakoAngry3");
            SaveFile.current.values[SaveFile.kanakoAngry]++;
            SaveFile.AddFlag(SaveFile.Flags.PenGuyAngerEvent);
            // YellowPaintEvent is marked done here as well, so that scene counts as finished after
            // the crashout.
            SaveFile.AddFlag(SaveFile.Flags.YellowPaintEvent);
            SaveFile.current.values[SaveFile.angerMoments]++;
        }
        else
        {
            Entity player = Player.entity;
            var tPos = kanako.GlobalPosition + Vector2.Right * 18;
            // The player walks to a point 18 units to the right of Kanako. The loop waits until
            // the move ends, which it detects when moving becomes null.
            player.DoAutoMove(tPos, 0.5f, Entity.Animations.Walk, Entity.Animations.Idle);
            while (Player.entity.moving != null)
                yield return null;
            yield return Coroutine.Wait(30);
            Player.entity.ShakeAnimChange("HandOnShoulder", 10, 1f, "snd_bump_ch1.wav");
            yield return Coroutine.Wait(60);
            kanako.anim.Play("FistNorth_2");
            kanako.anim.Stop(false);
            yield return Coroutine.Wait(60);
            kanako.anim.Play();
            yield return Coroutine.Wait(60);
            // Turned off only for the abort line. The shared ending below turns it back on.
            TextSystem.overridePlayer = false;
            yield return TextSystem.Routine("KanakoAngryAbort");
            // Assigned rather than incremented, so this branch sets the counter to exactly 1
            // whatever it held before.
            SaveFile.current.values[SaveFile.kanakoAngry] = 1;
            yield return Coroutine.Wait(30);
            Player.entity.LookAt(Entity.Direction.South);
            
            SaveFile.AddFlag(SaveFile.Flags.PenGuyAvoidCrashOut);
        }

        // Both branches end here. This restores Kanako's animMod, which the violent branch set to
        // Weird, and brings back the room music that was faded out at the start.
        kanako.animMod = Entity.AnimMods.DW;
        TextSystem.overridePlayer = true;
        Room.current.DoMusic();
    }

    IEnumerator PenGuyMinigame()
    {
        // While a round is in progress, this only shows a message.
        if (memoryGame.running)
        {
            TextSystem.GetText("PenGuyGameRunning");
            while (TextSystem.instance.Visible)
                yield return null;
        }
        else
        {
            var key = "PenGuyGamePrompt";
            TextSystem.GetText(key);
            while (TextSystem.instance.Visible)
                yield return null;

            // Reply 1 refuses. Any other reply starts the round.
            if (TextSystem.lastPrompt == 1)
            {
                key = "PenGuyRefuse";
                TextSystem.GetText(key);
                while (TextSystem.instance.Visible)
                    yield return null;
                yield break;
            }

            // The party walks to markers[0] and then markers[1], the reverse of the Kanako scenes,
            // and then faces up.
            Party.MoveTo([markers[0].GlobalPosition, markers[1].GlobalPosition],
            0.7f, true);

            while (!Party.IsStopped())
                yield return null;
            Party.LookAt(Vector2.Up);

            key = "PenGuyMinigameStart";
            TextSystem.GetText(key);
            while (TextSystem.instance.Visible)
                yield return null;

            // The minigame coroutine replaces this one as Main.inEvent.
            Main.inEvent = Coroutine.Start(memoryGame.StartGame());
            Player.instance.ResetFollowStep();
        }
    }

    /// <summary>
    /// Reads the static MemoryGame.result from the round that just ended.
    /// </summary>
    public void EndGame()
    {
        if (MemoryGame.result)
        {
            Main.inEvent = Coroutine.Start(GameEndEvent());

            // This runs after GameEndEvent has started. That scene reads streak only after several
            // yields, so it sees the new value.
            if (SaveFile.HasFlag(SaveFile.Flags.PenGuyReturn))
                streak += 1;
        }
        else
        {
            streak = 0;
            losses += 1;

            if (!SaveFile.HasFlag(SaveFile.Flags.BeatMemoryGame))
            {
                // The anger path picks a text by loss count: the second loss shows
                // "KanakoStartAnger2". From the third loss on, crashout is set to 1.
                if (!SaveFile.HasFlag(SaveFile.Flags.PenGuyAvoidCrashOut)
                && SaveFile.HasFlag(SaveFile.Flags.FightMore)
                && SaveFile.current.values[SaveFile.kanakoAngry] >= 6)
                {
                    TextSystem.GetText("KanakoStartAnger" + losses.ToString());

                    if (losses >= 3)
                        crashout = 1;
                }
                else if (losses == 1)
                {
                    TextSystem.GetText("KanakoLossNormal");
                }
                else if (losses >= 3)
                {
                    TextSystem.GetText("KanakoLossNoPatience");
                    crashout = 2;
                    SaveFile.current.values[SaveFile.kanakoAngry] += 1;
                }

                // Runs on every loss before the game is beaten, whichever text was chosen.
                Party.StopMoving(true);
            }

        }
    }

    /// <summary>
    /// The first win plays the beaten scene. Any later win, reached through Rematch, pays a streak
    /// reward instead.
    /// </summary>
    public IEnumerator GameEndEvent()
    {
        if (!SaveFile.current.flags.Contains(SaveFile.Flags.BeatMemoryGame))
        {
            Party.MoveTo([markers[0].GlobalPosition, markers[1].GlobalPosition],
            1.5f, true, Entity.Direction.North);

            while (!Party.IsStopped())
                yield return null;
            Party.LookAt(Vector2.Up);
            // The flag is added before the text, so EventBeforeGame already treats the game as
            // beaten.
            SaveFile.AddFlag(SaveFile.Flags.BeatMemoryGame);
            TextSystem.GetText("PenGuyEvent3");

            while (TextSystem.instance.Visible)
                yield return null;

            yield return SlideStall();
        }
        else
        {
            Party.MoveTo([markers[4].GlobalPosition, markers[5].GlobalPosition],
            1.5f, true, Entity.Direction.North);

            while (!Party.IsStopped())
                yield return null;

            Party.LookAt(Vector2.Up);
            var key = "PenGuyReturnWon";
            TextSystem.GetText(key);

            while (TextSystem.instance.Visible)
                yield return null;
            // The streak is capped at 5 and multiplied by 20. A streak of 3 stores 60, and a
            // streak of 7 stores 100. A streak of 0 stores 0, which is possible when PenGuyReturn
            // was unset during the win.
            SaveFile.current.values[8] = Mathf.Clamp(streak, 0, 5) * 20;
            key = "MoneyReward";
            TextSystem.GetText(key);

            while (TextSystem.instance.Visible)
                yield return null;
        }

        Player.instance.ResetFollowStep();
    }

    /// <summary>
    /// Slides objects[0] to a fixed room position over 60 time units, with the movement eased at
    /// both ends.
    /// </summary>
    IEnumerator SlideStall()
    {
        var pos = objects[0].GlobalPosition;
        var target = new Vector2(205, -355);
        Audio.PlaySound("snd_slidewhistle.wav");
        const float targetTime = 60;

        // The extra +1 lets at least one frame run with time at or past targetTime. SmoothStep
        // clamps the weight to 1 there, so the object ends exactly on target.
        for (float time = 0; time <= targetTime + 1; time += Main.deltaTime)
        {
            objects[0].GlobalPosition = pos.Lerp(target, Mathf.SmoothStep(0, 1, time / targetTime));
            yield return null;
        }
    }

    IEnumerator Rematch()
    {
        if (memoryGame.running)
        {
            TextSystem.GetText("PenGuyGameRunning");
            while (TextSystem.instance.Visible)
                yield return null;
        }
        else
        {
            // The return greeting plays once. Its flag is also what lets EndGame start counting
            // streak.
            if (!SaveFile.HasFlag(SaveFile.Flags.PenGuyReturn))
            {
                TextSystem.GetText("PenGuyReturn");
                while (TextSystem.instance.Visible)
                    yield return null;

                SaveFile.AddFlag(SaveFile.Flags.PenGuyReturn);
            }

            var key = "PenGuyGamePrompt";
            TextSystem.GetText(key);
            while (TextSystem.instance.Visible)
                yield return null;

            if (TextSystem.lastPrompt == 0)
            {
                key = "PenGuyMinigameStart";
                TextSystem.GetText(key);

                while (TextSystem.instance.Visible)
                    yield return null;

                Main.inEvent = Coroutine.Start(memoryGame.StartGame());
                Player.instance.ResetFollowStep();
            }
            else
            {
                key = "PenGuyRefuse";
                TextSystem.GetText(key);
                while (TextSystem.instance.Visible)
                    yield return null;
                yield break;
            }

            Player.instance.canInput = true;
        }
    }

    public void YellowPaint()
    {
        Main.inEvent = Coroutine.Start(YellowPaintEvent());
    }

    IEnumerator YellowPaintEvent()
    {
        if (SaveFile.current.flags.Contains(SaveFile.Flags.WeirdStart))
        {
            TextSystem.GetText("YellowPaintEvent2");
            while (TextSystem.instance.Visible)
                yield return null;
        }
        else
        {
            TextSystem.GetText("YellowPaintEvent1");
            while (TextSystem.instance.Visible)
                yield return null;
            Audio.PlaySound("snd_slidewhistle.wav");
        }

        var pos = entities[1].GlobalPosition;
        var target = new Vector2(-62, -850);
        const float time = 100;
        // The loop stops while i is still below 100, so the last frame may land just short of the
        // target. The node is freed right after.
        for (float i = 0; i < time; i += Main.deltaTime)
        {
            entities[1].GlobalPosition = pos.Lerp(target, Mathf.SmoothStep(0, 1, i / time));
            yield return null;
        }
        entities[1].QueueFree();
        SaveFile.AddFlag(SaveFile.Flags.YellowPaintEvent);
    }

    public void ClimbOnWindow()
    {
        Main.inEvent = Coroutine.Start(ClimbPrompt());
    }

    IEnumerator ClimbPrompt()
    {
        var key = "ClimbPrompt";
        TextSystem.GetText(key);
        while (TextSystem.instance.Visible)
            yield return null;

        // Only reply 0 climbs. Any other reply ends the coroutine with nothing else done.
        if (TextSystem.lastPrompt == 0)
        {
            Audio.PlaySound("snd_escaped.wav");
            // Fades to black over 30 time units and waits for the transition to finish before the
            // room changes.
            CameraController.Transition(Main.colorBlack, 30);
            while (!CameraController.transitionRoutine.done)
                yield return null;
            yield return null;

            // One frame passes after the fade and one after the load, before the party is placed
            // at (160, 0).
            Room.LoadRoom(Room.IDs.SchoolDWFortressRightmost, true);
            yield return null;
            Vector2 pos = new(160, 0);
            Party.SetPosition(pos);
            Room.current.DoMusic();
            Party.LookAt(Vector2.Down);

            for (float time = 0; time < 30; time += Main.deltaTime)
                yield return null;
            // After a 30-unit pause, the screen fades back from black.
            CameraController.Transition(Main.colorClearB, 30);
            while (!CameraController.transitionRoutine.done)
                yield return null;

            // This line plays only until BearingFortFirstPuzzle is set.
            if (!SaveFile.current.flags.Contains(SaveFile.Flags.BearingFortFirstPuzzle))
            {
                key = "KanakoInsideFort";
                TextSystem.GetText(key);
                while (TextSystem.instance.Visible)
                    yield return null;
            }

            Player.instance.ResetFollowStep();
        }
    }

    public void GameRematch()
    {
        // A rematch is offered only after BearingFortMainGate and never with WeirdStart. Otherwise
        // the call just hands input back.
        if (SaveFile.HasFlag(SaveFile.Flags.BearingFortMainGate)
        && !SaveFile.HasFlag(SaveFile.Flags.WeirdStart))
            Main.inEvent = Coroutine.Start(Rematch());
        else
            Player.instance.canInput = true;
    }

    public void Pennilton()
    {
        CommonEvents.DoEvent(PenniltonEvent());
    }

    IEnumerator PenniltonEvent()
    {
        // values[10] is set before the party walks to markers[2] and markers[3].
        SaveFile.current.values[10] = 3;
        Party.MoveTo([markers[2].GlobalPosition, markers[3].GlobalPosition],
        0.7f);

        while (!Party.IsStopped())
            yield return null;
        Party.LookAt(Vector2.Right);
        yield return Coroutine.Wait(30);
        yield return TextSystem.Routine("Pennilton1");
        CameraController.instance.follow = null;
        // With KanaViolentStart, Kanako leaps at entities[2]. Otherwise the player pushes it.
        // Either way, the target is knocked 40 units right over 20 time units.
        if (SaveFile.HasFlag(SaveFile.Flags.KanaViolentStart))
        {
            yield return TextSystem.Routine("PenniltonAngry1");
            var kanako = Player.instance.followers[0];
            var startPos = kanako.GlobalPosition;
            var targetPos = entities[2].GlobalPosition + Vector2.Left * 30;
            // The trail is on only while Kanako is in the air.
            kanako.doTrail = true;
            kanako.anim.Play("Execution_Jump");
            kanako.sprite.FlipH = false;
            float timeA = 0;
            const float targetTime = 15;
            const float knockTime = 20;

            while (timeA <= targetTime)
            {
                kanako.GlobalPosition = startPos.Lerp(targetPos, Mathf.Min(timeA / targetTime, 1));
                yield return null;
                timeA += Main.deltaTime;
            }
            kanako.doTrail = false;
            kanako.anim.Play("Execution_3");
            Audio.PlaySound("snd_laz_c_ch1.wav");
            startPos = entities[2].GlobalPosition;
            targetPos = startPos + Vector2.Right * 40;
            var floatingText = BattleDR.ShowFloatingText(Texts.common[122], entities[2].GlobalPosition);
            entities[2].anim.Play("Hurt");
            timeA = 0;

            while (timeA <= knockTime)
            {
                entities[2].GlobalPosition = startPos.Lerp(targetPos, Mathf.SmoothStep(0, 1, Mathf.Min(timeA / knockTime, 1)));
                yield return null;
                timeA += Main.deltaTime;
            }

            // Waits until the floating text node is freed before the dialogue goes on.
            while (IsInstanceValid(floatingText))
                yield return null;
            entities[2].anim.Play("Idle");
            yield return TextSystem.Routine("PenniltonAngry2");
        }
        else
        {
            yield return TextSystem.Routine("PenniltonNormal1");
            Player.entity.anim.Play("Push");
            var startPos = Player.entity.GlobalPosition;
            var targetPos = entities[2].GlobalPosition + Vector2.Left * 30;
            float timeA = 0;
            const float targetTime = 15;
            const float knockTime = 20;
            while (timeA <= targetTime)
            {
                Player.entity.GlobalPosition = startPos.Lerp(targetPos, Mathf.Min(timeA / targetTime, 1));
                yield return null;
                timeA += Main.deltaTime;
            }
            Audio.PlaySound("snd_laz_c_ch1.wav");
            startPos = entities[2].GlobalPosition;
            targetPos = startPos + Vector2.Right * 40;
            var floatingText = BattleDR.ShowFloatingText(Texts.common[122], entities[2].GlobalPosition);
            entities[2].anim.Play("Prepare");
            timeA = 0;

            while (timeA <= knockTime)
            {
                entities[2].GlobalPosition = startPos.Lerp(targetPos, Mathf.SmoothStep(0, 1, Mathf.Min(timeA / knockTime, 1)));
                yield return null;
                timeA += Main.deltaTime;
            }

            while (IsInstanceValid(floatingText))
                yield return null;
            entities[2].anim.Play("Idle");
            yield return TextSystem.Routine("PenniltonNormal2");
        }

        Audio.PlaySound("snd_jump_ch1.wav");
        var escapeStart = entities[2].GlobalPosition;
        entities[2].anim.Play("Jump");
        float time = 0;
        const float jumpTime = 40;
        while (time <= jumpTime)
        {
            // The jump follows Common.Beizier from the knocked-back spot to markers[6] over 40
            // time units, passing 70 as its middle argument. The party turns to face the runner on
            // each frame.
            entities[2].GlobalPosition = Common.Beizier(in escapeStart, 70, markers[6].GlobalPosition, Mathf.Min(time / jumpTime, 1f));
            Party.LookAt(entities[2].GlobalPosition);
            yield return null;
            time += Main.deltaTime;
        }
        entities[2].anim.Play("Run");
        Audio.PlaySound("snd_escaped.wav");
        escapeStart = entities[2].GlobalPosition;
        // The run covers a straight 250 units left over 80 time units.
        var escapeTarget = escapeStart + Vector2.Left * 250;
        time = 0;
        const float runTime = 80;
        while (time <= runTime)
        {
            entities[2].GlobalPosition = escapeStart.Lerp(escapeTarget, Mathf.Min(time / runTime, 1));
            Party.LookAt(entities[2].GlobalPosition);
            yield return null;
            time += Main.deltaTime;
        }

        // Raised on both branches, so this scene always adds one to kanakoAngry.
        SaveFile.current.values[SaveFile.kanakoAngry] += 1;
        yield return Coroutine.Wait(30);
        yield return TextSystem.Routine("PenniltonEscape");

        SaveFile.AddFlag(SaveFile.Flags.PenniltonFled2);
        entities[2].QueueFree();
    }
}
