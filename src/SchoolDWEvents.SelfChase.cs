/*
 * Runs a scripted cutscene as coroutines that advance one step per frame. Each pause is a `yield
 * return null` loop that either adds Main.deltaTime to a timer until a limit is reached (60 is one
 * second, per the loops' own comments) or polls a text box, a started Coroutine's done flag or a
 * Godot signal. SelfChase drives the whole scene through the shared entities and objects arrays.
 * It awaits FallingAnim and PrepareChase by yielding them, and runs CloverShoot and BearingLaugh
 * alongside through Coroutine.Start. The answer stored in TextSystem.lastPrompt decides whether
 * the fight branch plays before both paths rejoin at the laugh. EndChase is a separate routine
 * that pays a reward, moves the party and reloads the room behind a black fade.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using static Godot.DisplayServer;

public partial class SchoolDWEvents : Node2D, IEvent
{
#region Self Chase

    public IEnumerator SelfChase()
    {
        // Set positions
        entities[0] = Party.GetOWEntityByIndex(0);
        // Slots 0 and 1 are refilled from the party on every run, so later steps move the live
        // overworld party members.
        entities[1] = Party.GetOWEntityByIndex(1);
        Entity clover1 = entities[6];
        Entity clover2 = entities[7];
        // objects[1] stops processing here and this routine never turns it back on.
        objects[1].ProcessMode = ProcessModeEnum.Disabled;
        // Set the shadow of the skeleton on the ground
        objects[0].Position = new Vector2(entities[0].Position.X, objects[0].Position.Y);

        // Initialize swing
        Vector2[] initalEnemyPositions = new Vector2[5]
        {
            entities[0].Position,
            entities[1].Position,
            objects[0].Position,
            new Vector2(objects[0].Position.X, 15),
            Vector2.Left * 50
        };
        // Reset music
        Audio.ChangeMusic(null, 0.5f, 1, 1);

        // Swing attack
        Audio.PlaySound("snd_rudebuster_swing.wav");
        float routineTimer = 0;
        while (routineTimer < 60) // 1 second swing motion
        {
            // The party only reacts during the second half of the swing. The pushback fraction
            // (routineTimer - 30) / 30 goes from 0 to 1 and is eased by SmoothStep, so each member
            // ends 50 px left of where it started. At timer 45 the fraction is 0.5, SmoothStep
            // gives 0.5, and the member is 25 px left.
            if (routineTimer >= 30)
            {
                for (int i = 0; i < 2; i++) // Move party back when attack is about to hit
                {
                    entities[1].anim.Play("Surprise");
                    entities[1].sprite.FlipH = true;
                    entities[0].currentAnim = Entity.Animations.Hurt;
                    entities[i].Position = initalEnemyPositions[i].Lerp(initalEnemyPositions[i] + initalEnemyPositions[4], Mathf.SmoothStep(0, 1, (routineTimer - 30) / 30));
                }
            }
            // The shadow keeps its x and slides to y = 15 across the full 60-unit swing.
            objects[0].Position = initalEnemyPositions[2].Lerp(initalEnemyPositions[3], routineTimer / 60);
            yield return null;
            // The timer grows after the yield, so the first frame is drawn with a timer of 0.
            routineTimer += Main.deltaTime;
        }
        routineTimer = 0;
        while (routineTimer < 30) // Stay still for 0.5 seconds
        {
            yield return null;
            routineTimer += Main.deltaTime;
        }

        // Swing hit sequence
        entities[0].LookAt(entities[0].Position + new Vector2(1, 0));
        // GetText opens the dialogue, and the loop below holds the routine until the box is
        // hidden.
        TextSystem.GetText("ChaseEvent1");
        while (TextSystem.instance.Visible)
            yield return null;

        // Start camera pan
        Coroutine pan = Coroutine.Start(CameraController.Pan(CameraController.instance.Position + (Vector2.Right * 32), 1, true, 400));
        while (!pan.done)
            yield return null;

        CameraController.instance.target = CameraController.instance.Position;

        entities[1].LookAt(entities[0].Position);
        for (int i = 0; i < 4; i++) // 4 arrows that fall onto dark world
        {
            Audio.PlaySound("snd_arrow.wav");
            // The pan handle is reused for each drop. Entities 2 to 5 fall one at a time, and each
            // impact sound waits for its own landing.
            pan = Coroutine.Start(FallingAnim(2 + i, 1, 5));
            while (!pan.done)
                yield return null;
            Audio.PlaySound("snd_impact_ch1.wav");
        }
        routineTimer = 0;
        while (routineTimer < 30) // Wait
        {
            yield return null;
            routineTimer += Main.deltaTime;
        }
        TextSystem.GetText("ChaseEvent2");
        while (TextSystem.instance.Visible)
            yield return null;

        // The first Clover drops 50 px worth of shake time onto its spot, which is longer than the
        // arrows' 5.
        entities[6].anim.Play("Fall");
        Audio.PlaySound("snd_spearrise_ch1.wav", 1f, 0.9f);
        pan = Coroutine.Start(FallingAnim(6, 2, 50)); // Clover falls from above
        while (!pan.done)
            yield return null;
        Audio.PlaySound("snd_screenshake.wav");
        entities[6].anim.Play("Land");
        entities[0].currentAnim = Entity.Animations.Hurt;
        entities[1].anim.Play("Surprise");
        entities[1].sprite.FlipH = true;
        entities[6].Shake(20, -1);
        routineTimer = 0;
        while (routineTimer < 80) // Wait, clover shake
        {
            yield return null;
            routineTimer += Main.deltaTime;
        }
        entities[6].anim.Play("Idle");
        Room.current.DoMusic(3);
        routineTimer = 0;
        while (routineTimer < 80) // Wait
        {
            yield return null;
            routineTimer += Main.deltaTime;
        }

        entities[1].UpdateAnim();
        TextSystem.GetText("ChaseEvent3");
        while (TextSystem.instance.Visible)
            yield return null;

        // A tie between spared and defeated counts goes to ChaseEvent3a.
        if (SaveFile.current.values[SaveFile.sparedTotal] >= SaveFile.current.values[SaveFile.defeatedTotal])
        {
            TextSystem.GetText("ChaseEvent3a");
        }
        else
        {
            TextSystem.GetText("ChaseEvent3b");
        }

        while (TextSystem.instance.Visible)
            yield return null;

        // Clovers move closer
        clover1.DoAutoMove(new Vector2(0, -220), 0.75f, Entity.Animations.Walk, Entity.Animations.Idle);
        for (int i = 0; i < 2; i++)
        {
            // Each party member walks 20 px left of its own x to y = -220.
            entities[i].DoAutoMove(new Vector2(entities[i].GlobalPosition.X - 20, -220), 0.25f, Entity.Animations.Walk, Entity.Animations.Idle);
            // This is set after DoAutoMove so it applies to the move just begun.
            entities[i].moving.doFacing = false;
        }
        CameraController.instance.target = null;
        pan = Coroutine.Start(CameraController.Pan(new Vector2(-4, -257), 0.5f, true, 400));
        // Each entity's moving becomes null once its move ends. The scene continues only when all
        // three moves and the camera pan have finished.
        while (clover1.moving != null || entities[0].moving != null || entities[1].moving != null || !pan.done)
            yield return null;

        TextSystem.GetText("ChaseEvent4");
        while (TextSystem.instance.Visible)
            yield return null;

        SchoolDWChase chase = (SchoolDWChase)objects[7];
        Vector2[] positions = new Vector2[5];
        Vector2 pullOut = Vector2.Zero;
        Vector2 posA;
        Vector2 posB;
        float routineTimerMax;

        clover1.anim.Play("Idle");
        if (TextSystem.lastPrompt != 0)
        {
            // Fight sequence
            SaveFile.current.values[SaveFile.kanakoAngry]++;
            Audio.PlaySound("snd_weaponpull.wav", 1, 1);
            for (int i = 0; i < 2; i++)
            {
                entities[i].anim.Play("AttackReady");
                entities[i].anim.Stop();
                entities[i].sprite.FlipH = false;
                // The blinks are started without being awaited, so they play during the 90-unit
                // wait.
                Coroutine.Start(entities[i].Blink(Main.colorWhite, 10));

            }

            yield return Coroutine.Wait(90);

            TextSystem.GetText("ChaseEvent4B");
            while (TextSystem.instance.Visible)
                yield return null;

            // Kanako runs up to clover
            posA = clover1.GlobalPosition + (Vector2.Left * 80);
            posB = clover1.GlobalPosition + new Vector2(-40, -30);
            entities[1].DoAutoMove(posA, 1.5f, Entity.Animations.Run, Entity.Animations.Idle);
            while (entities[1].moving != null)
                yield return null;

            entities[1].anim.Play("Execution_Jump", -1, 1, false);
            entities[1].sprite.FlipH = false;
            Audio.PlaySound("snd_wing_ch1.wav").Bus = "Reverb";
            bool flashStarted = false;
            // Jump attack
            routineTimer = 0;
            routineTimerMax = 60;
            while (routineTimer <= routineTimerMax)
            {
                // Kanako travels on a curve from posA to posB while the engine time scale falls
                // linearly from 1 to 0.1. The white flash is started once, when the fraction
                // passes 0.5 (timer above 30), and flashStarted stops it from restarting on every
                // later frame.
                entities[1].GlobalPosition = Common.Beizier(posA, 100, posB, routineTimer / routineTimerMax);
                Engine.TimeScale = Mathf.Lerp(1, 0.1f, (routineTimer / routineTimerMax));
                if (!flashStarted && routineTimer / routineTimerMax > 0.5f)
                {
                    flashStarted = true;
                    CameraController.Transition(Main.colorWhite, 30);
                }
                yield return null;
                routineTimer += Main.deltaTime;
            }
            // transitionRoutine belongs to the flash started above, and normal time scale is
            // restored only after it ends.
            while (!CameraController.transitionRoutine.done) // Wait for flash to end
                yield return null;
            Engine.TimeScale = 1;
            entities[1].anim.Play("JumpAttack");
            entities[1].ZIndex = 1;
            Audio.PlaySound("snd_impact_ch1.wav");
            clover1.anim.Play("Block");
            // One frame passes with the impact pose before the flash fades back out.
            yield return null;
            CameraController.Transition(Main.colorClear, 30);
            CameraController.Shake(60, 1);
            entities[1].Shake(60);
            clover1.Shake(60);
            pan = Coroutine.Start(CloverShoot(entities[0], clover1));
            while (!CameraController.transitionRoutine.done)
                yield return null;

            routineTimer = 0;
            while (routineTimer < 30)
            {
                yield return null;
                routineTimer += Main.deltaTime;
            }

            // Clover grabbing back down, for flip
            for (int i = 0; i < 2; i++)
            {
                Audio.PlaySound("snd_shakerbreaker.wav");
                CameraController.Shake(5, 1);
                entities[1].Shake(5);
                clover1.Shake(5);

                routineTimer = 0;
                while (routineTimer < 60)
                {
                    yield return null;
                    routineTimer += Main.deltaTime;
                }
            }

            // Clover grabs Kanako
            entities[1].ZIndex = 0;
            // Kanako is hidden while the grab animation shows her in Clover's hands.
            entities[1].Visible = false;
            clover1.ShakeAnimChange("GrabKanako", 10, 1, "snd_grab.wav");
            Coroutine.Stop(pan);
            yield return null;

            entities[0].anim.Play("Hurt");
            yield return clover1.Blink(Main.colorWhite, 10);
            yield return Coroutine.Wait(30);
            clover1.anim.Play("GrabKanako_2");
            yield return Coroutine.Wait(40);

            // Clover tosses Kanako onto the player
            Audio.PlaySound("snd_swing.wav");
            clover1.anim.Play("Toss");
            entities[1].currentAnim = Entity.Animations.Hurt_2;
            entities[0].currentAnim = Entity.Animations.Hurt_2;
            // Parenting Kanako to the player makes (15, 0) relative to the player, so she is
            // carried along by the knockback below.
            entities[1].Reparent(entities[0]);
            entities[1].Position = new Vector2(15, 0);
            entities[1].Visible = true;
            Player.instance.Damage(30, true, true);
            CameraController.Shake(20, 2);
            posA = Player.entity.GlobalPosition;
            posB = Player.entity.GlobalPosition + (Vector2.Left * 150);
            routineTimerMax = 40;
            // The camera pans 130 px left over the same 40 units in which the player is pushed 150
            // px left.
            pan = Coroutine.Start(CameraController.Pan(CameraController.instance.GlobalPosition + (Vector2.Left * 130), routineTimerMax, false, 400));

            // Player knocked back
            routineTimer = 0;
            while (routineTimer <= routineTimerMax)
            {
                // The player's position is set directly every frame. The `<=` test runs the loop
                // until the timer passes 40.
                Player.entity.GlobalPosition = posA.Lerp(posB, routineTimer / routineTimerMax);
                yield return null;
                routineTimer += Main.deltaTime;
            }
            while (!pan.done)
                yield return null;

            // Kanako downed
            entities[1].currentAnim = Entity.Animations.KO;
            entities[0].ShakeAnimChange(Entity.Animations.KO, 10, 1, "snd_wing_ch1.wav");
            entities[1].Shake(5);

            // Positions
            entities[1].Reparent(Room.current);
            entities[1].GlobalPosition = entities[0].GlobalPosition + (Vector2.Right * 35);
            pullOut = Vector2.Left * 150;
            // Snapshots entities 2 to 6 into positions[0..4] so each walk below interpolates from
            // a fixed start.
            for (int i = 2; i < 7; i++)
                positions[i - 2] = entities[i].GlobalPosition;

            routineTimer = 0;
            float routineTimerLimit = 120;
            // Pull back out routine
            while (routineTimer < routineTimerLimit)
            {
                for (int i = 2; i < 7; i++)
                {
                    entities[i].currentAnim = Entity.Animations.Walk;
                    // Each entity walks over 120 units from its snapshot to its matching chase.pos
                    // slot, shifted 150 px left.
                    entities[i].GlobalPosition = positions[i - 2].Lerp(chase.pos[i - 2].GlobalPosition + (pullOut), routineTimer / routineTimerLimit);
                }
                yield return null;
                routineTimer += Main.deltaTime;
            }

            for (int i = 2; i < 7; i++)
                entities[i].currentAnim = Entity.Animations.Idle;
        }

        yield return null;

        // Clover laughs
        Coroutine.Start(BearingLaugh());
        TextSystem.overridePlayer = false;
        clover1.anim.Play("CrossedArmsLaugh");
        routineTimer = 0;
        routineTimerMax = 120;
        while (routineTimer < routineTimerMax)
        {
            // SpeedScale falls linearly from 1 to 0. At timer 60 the animation plays at half
            // speed.
            clover1.anim.SpeedScale = 1 - (routineTimer / routineTimerMax);
            yield return null;
            routineTimer += Main.deltaTime;
        }

        yield return Coroutine.Wait(30);

        clover1.anim.SpeedScale = 1;
        clover1.anim.Play("CrossedArms");
        TextSystem.GetText(TextSystem.lastPrompt == 0 ? "ChaseEvent4A2" : "ChaseEvent4B2");
        while (TextSystem.instance.Visible)
            yield return null;

        // Fall portal sequence
        TextSystem.overridePlayer = true;
        // posB is the first Clover's spot, posA is 200 px above it, and posC is 60 px to its
        // right.
        posB = clover1.GlobalPosition;
        posA = posB + (Vector2.Up * 200);
        Vector2 posC = posB + (Vector2.Right * 60);
        clover2.doTrail = true;
        // Clover 2 falls onto the spot while clover 1 steps aside
        clover1.anim.Play("CrossedArms");
        clover2.anim.Play("Fall");
        routineTimer = 0;
        routineTimerMax = 30;
        // The loop runs one unit past the limit, and t is capped at 1, so the last frame puts both
        // Clovers exactly on their end points.
        while (routineTimer <= routineTimerMax + 1)
        {
            float t = Mathf.Min((routineTimer / routineTimerMax), 1);
            clover1.GlobalPosition = posB.Lerp(posC, Mathf.SmoothStep(0, 1, t));
            clover2.GlobalPosition = posA.Lerp(posB, t);
            yield return null;
            routineTimer += Main.deltaTime;
        }

        // Clover 2 lands
        clover2.doTrail = false;
        Audio.PlaySound("snd_impact_ch1.wav");
        clover2.anim.Play("Land");
        clover2.anim.Stop();
        Party.ShockFace();
        entities[1].sprite.FlipH = true;
        CameraController.Shake(30, 2);
        yield return Coroutine.Wait(40);
        clover2.anim.Play();
        // A fresh awaiter is made for each wait because one SignalAwaiter completes only once. The
        // wing sound plays between the first and second AnimSignal.
        SignalAwaiter signal = ToSignal(clover2, Entity.SignalName.AnimSignal);
        while (!signal.IsCompleted)
            yield return null;
        Audio.PlaySound("snd_wing_ch1.wav");
        yield return null;
        signal = ToSignal(clover2, Entity.SignalName.AnimSignal);
        while (!signal.IsCompleted)
            yield return null;
        yield return Coroutine.Wait(30);

        Party.LookAt(Entity.Direction.West);
        yield return TextSystem.Routine("ChaseEvent5");
        // The second Clover (entities[7]) joins entities 2 to 5 as chasers, and the first Clover
        // is left out.
        yield return PrepareChase(chase, new Entity[] { entities[2], entities[3], entities[4], entities[5], entities[7] });
        // objects[10] starts processing only after the chasers are handed to the chase.
        objects[10].ProcessMode = ProcessModeEnum.Inherit;
    }

    public IEnumerator EndChase() // Reset timeline
    {
        yield return null;

        Party.LookAt(Entity.Direction.West);
        // Slot 8 gets the rounded-up party HP percentage, and the same amount is added as money.
        // An HPPercent of 0.456 stores 46.
        SaveFile.current.values[8] = Mathf.CeilToInt(100 * Party.HPPercent());
        SaveFile.AddMoney(SaveFile.current.values[8]);
        yield return TextSystem.Routine("PencellerEnd");
        yield return CameraController.WaitTransition(Main.colorBlack, 30);

        yield return null;
        // The reset y depends on whether the last entrance id was 1.
        Vector2 pos = new Vector2(0, SaveFile.lastEntranceId == 1 ? -177 : -220);
        Party.SetPosition(pos);
        Party.LookAt(Entity.Direction.South);
        // The follow step is reset after SetPosition, once the party sits at its new spot.
        Player.instance.ResetFollowStep();
        yield return null;
        // The room reloads while the screen is black. The surrounding single-frame yields separate
        // the reload from the fades.
        Room.LoadRoom(Room.current.id, true);
        yield return null;
        yield return CameraController.WaitTransition(Main.colorClearB, 30);
        // The flags are set only after the fade back in completes.
        SaveFile.AddFlag(SaveFile.Flags.KanakoPencellerComment);
        SaveFile.AddFlag(SaveFile.Flags.PencellerMinigameCompletedOnce);
    }
    /// <summary>
    /// Drops entities[id] from above onto its spot, then shakes the camera with the given
    /// intensity for shakeTime.
    /// </summary>
    IEnumerator FallingAnim(int id, int intensity, int shakeTime)
    {
        // entities[id] is read once, and its position at call time is where it lands.
        Entity e = entities[id];
        e.Visible = true;
        // The entity is made visible before the move so the drop from 200 px above can be seen.
        yield return Common.Move(e, e.GlobalPosition, 20, false, e.GlobalPosition + Vector2.Up * 200);
        CameraController.Shake(shakeTime, intensity);
    }

    /// <summary>
    /// Clover fires at the target until the routine is stopped.
    /// </summary>
    IEnumerator CloverShoot(Entity target, Entity clover)
    {
        for (;;)
        {
            // One shot every 20 units until the routine is stopped from outside.
            yield return Coroutine.Wait(20);
            Audio.PlaySound("snd_arrow.wav");
            // The hit particle sits 10 px from the target toward the Clover. A Clover directly to
            // the right puts it 10 px right of the target.
            Main.Particle("ShootHit", target.GlobalPosition + (clover.GlobalPosition - target.GlobalPosition).Normalized() * 10);
            target.Shake(5);
        }
    }

    /// <summary>
    /// Bearing's voice in bursts that space out as the laugh winds down.
    /// </summary>
    IEnumerator BearingLaugh()
    {
        AudioStreamPlayer laugh = new();
        float volume = 1;
        // AssignBleep sets up the player with the voice named "Bearing" before it is added to the
        // tree.
        TextSystem.AssignBleep("Bearing", ref volume, laugh);
        AddChild(laugh);
        // The gap grows by 1.3 each burst: 6, 7.8, 10.14, 13.18, 17.14, 22.28, 28.96 and 37.65.
        // The next value, 48.94, ends the loop, so eight bursts play.
        for (float gap = 6; gap < 40; gap *= 1.3f)
        {
            laugh.Play();
            yield return Coroutine.Wait(gap);
        }
        // The player is freed after the last wait.
        laugh.QueueFree();
    }

    /// <summary>
    /// Walks the chasers to their slots on the chase, hands them to it to carry, and gives the
    /// camera back to the player.
    /// </summary>
    IEnumerator PrepareChase(SchoolDWChase chase, Entity[] chasers)
    {
        Vector2[] from = new Vector2[chasers.Length];
        for (int i = 0; i < chasers.Length; i++)
        {
            from[i] = chasers[i].GlobalPosition;
            chasers[i].currentAnim = Entity.Animations.Walk;
        }
        // The fraction t / 60 is capped at 1, so the frame where t first passes 60 leaves each
        // chaser on its slot.
        for (float t = 0; t <= 60; t += Main.deltaTime)
        {
            for (int i = 0; i < chasers.Length; i++)
                chasers[i].GlobalPosition = from[i].Lerp(chase.pos[i].GlobalPosition, Mathf.Min(t / 60, 1));
            yield return null;
        }
        // Reparenting happens only after the walk, so the chase carries the chasers from their
        // slots.
        for (int i = 0; i < chasers.Length; i++)
            chasers[i].Reparent(chase);
        chase.entities = chasers;
        // The camera follows the player again after being pinned and panned during the scene.
        CameraController.instance.follow = Player.entity;
        Player.instance.ResetFollowStep();
    }
    #endregion
}
