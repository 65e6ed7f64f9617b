/*
 * Runs a case-mimic enemy's attacks and its shooting act. On each turn Behavior picks one of two
 * coroutines, and each spits MoveAhead bullets toward the soul through Spit. ShootACT spits five
 * target sprites, then starts ActInput, which lets the player move a reticle and shoot the targets
 * while ShootACT moves the targets and the aim line each frame. ShootACT and ActInput share the
 * targets list: ActInput removes what it hits, and ShootACT frees whatever remains once ActInput
 * ends.
 */
using System.Collections;
using System.Collections.Generic;
using Godot;

public partial class CaseMimic : SupportBulletBase
{
    [Export] PackedScene[] bullets;
    [Export] Texture2D[] shootActSprites;
    [Export] Line2D aim;

    public override void Behavior()
    {
        entity.Modulate = Main.colorWhite;
        // GD.RandRange(int, int) includes both ends, so it returns 0, 1 or 2, which picks BigShot
        // one time in three. The coroutine handle is kept in busy.
        busy = Coroutine.Start(GD.RandRange(0, 2) == 0 ? BigShot() : SmallShot());
    }

    /// <summary>
    /// One large bullet (bullets[0]) spat at the soul.
    /// </summary>
    IEnumerator BigShot()
    {
        entity.anim.Play("Prepare");
        yield return Coroutine.Wait(20);
        // An angle of 0 aims straight at the soul, at speed 1.5.
        yield return Spit(bullets[0], 0, 1.5f);
        yield return Coroutine.Wait(60);
    }

    /// <summary>
    /// Three small bullets (bullets[1]) spread 15 degrees apart around the soul.
    /// </summary>
    IEnumerator SmallShot()
    {
        entity.anim.Play("Prepare");
        yield return Coroutine.Wait(10);
        // i runs -1, 0, 1, giving offsets of -15, 0 and +15 degrees, each shot 10 time units after
        // the previous one finishes.
        for (int i = -1; i <= 1; i++)
        {
            yield return Spit(bullets[1], 15 * i, 2);
            yield return Coroutine.Wait(10);
        }
        yield return Coroutine.Wait(40);
    }

    /// <summary>
    /// Spawns a bullet offset from the mimic and aims it at the soul, rotated by angle degrees and
    /// scaled by speed. It holds the Spit animation for 5 time units, then returns to Idle.
    /// </summary>
    IEnumerator Spit(PackedScene prefab, float angle, float speed)
    {
        entity.anim.Play("Spit");
        Audio.PlaySound("snd_swing.wav");
        MoveAhead bullet = (MoveAhead)BattleDR.NewBullet(prefab, entity.GlobalPosition + new Vector2(-20, -10));
        // speed is a velocity vector: the unit direction to the soul, rotated, then multiplied.
        bullet.speed = bullet.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition).Rotated(Mathf.DegToRad(angle)) * speed;
        // Turns the sprite to face along its own velocity.
        bullet.LookAt(bullet.GlobalPosition + bullet.speed);
        yield return Coroutine.Wait(5);
        entity.anim.Play("Idle");
    }

    public IEnumerator ShootACT(Battlers caller)
    {
        List<Node2D> targets = new();
        List<Coroutine> targetMove = new();
        // These are the fall delays for the five targets, indexed by their position in targets.
        float[] wait = { 0, 40, 80, 120, 160 };

        Audio.PlaySound("snd_swallow_ch1.wav");

        for (int i = 0; i < 5; i++)
        {
            entity.anim.Play("Prepare");
            // This waits 5 units of deltaTime-scaled time, one frame per yield.
            for (float a = 0; a < 5; a += Main.deltaTime)
                yield return null;
            entity.anim.Play("Spit");
            Audio.PlaySound("snd_swing.wav");
            // The landing spot is a random x within ±70 of the battle origin and 150 above it.
            var pos = BattleDR.current.GlobalPosition + new Vector2(GD.RandRange(-70, 70), -150);
            Node2D bullet = new();
            bullet.AddChild(new Sprite2D() { Texture = shootActSprites[1] });
            AddChild(bullet);
            targets.Add(bullet);
            // The move handles are kept so that the loop below can wait until every target has
            // arrived.
            targetMove.Add(Coroutine.Start(Common.Move(bullet, pos, 40)));
            for (float a = 0; a < 5; a += Main.deltaTime)
                yield return null;
            yield return null;
        }

        do
        {
            // The list is walked backwards so that RemoveAt does not skip an entry. The do-while
            // always yields at least one frame.
            for (int i = targetMove.Count - 1; i >= 0; i--)
                if (targetMove[i].done)
                    targetMove.RemoveAt(i);
            yield return null;
        } while (targetMove.Count > 0);

        entity.anim.Play("Idle");
        var battle = BattleDR.current;
        var reticle = new Sprite2D() { Texture = shootActSprites[0], Scale = Vector2.One * 0.75f, ZIndex = 4000 };
        battle.AddChild(reticle);
        var actBar = Acts.barPrefab.Instantiate<BattleActBar>();
        DWMenu.instance.AddChild(actBar);
        actBar.Activate(6, 350);

        // ActInput runs on its own, and this loop keeps animating until it reports done.
        var input = Coroutine.Start(ActInput(reticle, targets, caller, actBar));

        // Point 0 of the aim line is anchored at the first party member's centre, and point 1
        // follows the reticle each frame.
        aim.SetPointPosition(0, aim.ToLocal(Party.party[0].entity.GlobalPosition + Party.party[0].center));

        while (!input.done)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                // Targets that have already been freed are skipped.
                if (!GodotObject.IsInstanceValid(targets[i]))
                    continue;

                // Each target counts down its delay, then falls one unit per deltaTime.
                if (wait[i] > 0)
                    wait[i] -= Main.deltaTime;
                else
                    targets[i].GlobalPosition += Vector2.Down * Main.deltaTime;
            }

            aim.SetPointPosition(1, aim.ToLocal(reticle.GlobalPosition));
            yield return null;
        }

        // Cleanup: drop freed entries, then free the reticle, the remaining targets and the bar,
        // and hide the aim line.
        targets.RemoveAll(x => !GodotObject.IsInstanceValid(x));

        reticle.QueueFree();

        for (int i = targets.Count - 1; i >= 0; i--)
            if (GodotObject.IsInstanceValid(targets[i]))
                targets[i].QueueFree();

        actBar.QueueFree();
        aim.Visible = false;
    }

    /// <summary>
    /// The hit radius is 13 pixels between centres.
    /// </summary>
    bool HasHit(Node2D reticle, Node2D target) => target.GlobalPosition.DistanceTo(reticle.GlobalPosition) < 13f;

    IEnumerator ActInput(Sprite2D reticle, List<Node2D> targets, Battlers caller, BattleActBar actBar)
    {
        // The start frame is skipped before input is read.
        yield return null;

        // The pose is played and then stopped so that it shows still until a Confirm press resumes
        // it.
        Party.party[0].entity.anim.Play("AttackReady");
        Party.party[0].entity.anim.Stop();

        while (BattleActBar.instance.currentTime > 0)
        {
            // The reticle moves 2 units per deltaTime in the input direction, and its local
            // position is clamped to 100 from its parent.
            reticle.GlobalPosition += Main.GetDirection().Normalized() * Main.deltaTime * 2;
            reticle.Position = reticle.Position.LimitLength(100);

            if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
            {
                Party.party[0].entity.anim.Play();

                // With no shots left, only the graze sound plays.
                if (BattleActBar.instance.bullets <= 0)
                {
                    Audio.PlaySound("snd_graze.wav");
                }
                else
                {
                    BattleActBar.instance.bullets--;
                    BattleActBar.instance.UpdateBullets();
                    bool hit = false;

                    Main.Particle("ShootHit", reticle.GlobalPosition, null, this);

                    // The loop goes backwards, and the break lets one shot remove at most one
                    // target.
                    for (int i = targets.Count - 1; i >= 0; i--)
                    {
                        if (!GodotObject.IsInstanceValid(targets[i]))
                            continue;

                        if (!HasHit(reticle, targets[i]))
                            continue;

                        targets[i].QueueFree();
                        targets.RemoveAt(i);
                        hit = true;

                        // The last target hit gives 100 spare to caller, 50 to each other
                        // CaseMimic and 20 to every other enemy. It then disables the bar and ends
                        // ActInput after 30 units, which also ends ShootACT's loop.
                        if (targets.Count == 0)
                        {
                            Acts.AddSpare(caller, 100, true, false);

                            for (int x = 0; x < BattleDR.current.enemies.Count; x++)
                            {
                                if (BattleDR.current.enemies[x] == caller) continue;

                                if (BattleDR.current.enemies[x].id == Entity.IDs.CaseMimic)
                                    Acts.AddSpare(BattleDR.current.enemies[x], 50, true, false);

                                else Acts.AddSpare(BattleDR.current.enemies[x], 20, true, false);
                            }

                            entity.anim.Play("Happy", -1);
                            actBar.ProcessMode = ProcessModeEnum.Disabled;
                            yield return Coroutine.Wait(30);
                            yield break;
                        }
                        else Acts.AddSpare(caller, 15, true, false);

                        break;
                    }

                    if (hit)
                        Audio.PlaySound("snd_shotmid.wav");
                    else
                    {
                        Audio.PlaySound("snd_enemy_bullet_shot.wav");
                        BattleDR.ShowFloatingText(Texts.common[122], reticle.GlobalPosition);
                    }
                }

                // There is a cooldown of 15 time units before the next shot can be read.
                for (float i = 0; i < 15; i += Main.deltaTime)
                    yield return null;

                Party.party[0].entity.anim.Play("AttackReady");
                Party.party[0].entity.anim.Stop();
            }

            yield return null;
        }
    }
}
