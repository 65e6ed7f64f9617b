/*
 * Runs an attack of yellow cups that fade in at either side, bounce across and break into falling
 * shards when hit or after a bounce. _EnterTree creates one CupData per cup, and _Process moves
 * each cup through a wait, a placement frame and four bounce arcs before it waits again. Shake
 * runs at the end of every arc and reuses CupShot.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class JoeCups : Node2D
{
    /// <summary>
    /// startDelay counts frames down while positive and is parked at -100 once the cup is placed;
    /// bounceCount is set to -1 at each placement so the first increment gives bounce 0.
    /// </summary>
    public class CupData
    {
        public IBullet cup;
        public float startDelay;
        public Coroutine bounce;
        public int bounceCount;
        public bool right;
    }
    [Export] private PackedScene crackPrefab, cupPrefab;
    [Export] private AudioStream bounceSound;
    private List<CupData> cups = new();
    /// <summary>
    /// Right cups start at (70, -70), mirrored through mult; the others start at (-70, -70).
    /// </summary>
    private readonly Vector2 startP = new(-70, -70), mult = new(-1, 1);
    private readonly StringName cooldown = "CoolDown";
    private const float y = 10;
    private bool hard;
    public override void _EnterTree()
    {
        Coroutine.Start(BattleDR.current.SwitchSoulRotation(180, true, true), this);
        hard = BattleDR.current.activeBoard.caller.GetProgress() > 0.5f;
        int cupCount = hard ? 3 : 2;
        for (int i = 0; i < cupCount; i++)
        {
            IBullet cup = (IBullet)BattleDR.NewBullet(cupPrefab, startP, this, true);
            cup.type = IBullet.Type.Yellow;
            cup.Modulate = Main.colorClear;
            cup.OnShot += CupShot;
            cup.HP = 10;
            cup.GlobalRotationDegrees = -90;
            cup.Scale *= 1.2f;
            cup.SetMeta(cooldown, 0);
            // Delays run 0, 30 and 60 frames by index, and even indexes start on the right.
            cups.Add(new CupData
            {
                cup = cup,
                startDelay = i * 30,
                right = i % 2 == 0
            });
        }
    }
    void CupShot(Node other, Node thisObj)
    {
        if (!GodotObject.IsInstanceValid(thisObj)) return;
        Node2D cup = (Node2D)thisObj;
        // The cup may be freed before this deferred call runs, so SpawnShards checks it again.
        CallDeferred(nameof(SpawnShards), cup);
    }
    void SpawnShards(Node2D cup)
    {
        // A hit while the cooldown meta is positive spawns nothing; each burst resets it to 30
        // frames.
        if (!GodotObject.IsInstanceValid(cup) || cup.GetMeta(cooldown).As<float>() > 0) return;
        cup.SetMeta(cooldown, 30);
        int shardCount = GD.RandRange(1, 3);
        for (int i = 0; i < shardCount; i++)
        {
            BasicGravity shard = (BasicGravity)BattleDR.NewBullet(crackPrefab, cup.GlobalPosition);
            shard.Scale /= 4 / 3f;
            shard.gravity /= 2;
            shard.direction = Vector2.Up.Rotated(Mathf.DegToRad(GD.RandRange(-30, 30))) * 1.5f;
        }
    }
    public override void _Process(double delta)
    {
        for (int i = cups.Count - 1; i >= 0; i--)
        {
            if (!GodotObject.IsInstanceValid(cups [i].cup))
            {
                cups.RemoveAt(i);
                if (cups.Count == 0 && BattleDR.current.activeBoard.timer > 30) BattleDR.current.activeBoard.timer = 30;
                continue;
            }
            float cd = cups [i].cup.GetMeta(cooldown).As<float>();
            if (cd > 0) cups [i].cup.SetMeta(cooldown, cd - Main.deltaTime);
            if (cups [i].startDelay > 0)
            {
                cups [i].startDelay -= Main.deltaTime;
                cups [i].cup.Modulate = cups [i].cup.Modulate.Lerp(Main.colorClear, Main.deltaTime * 0.1f);
                continue;
            }
            else if (cups [i].startDelay > -50)
            {
                cups [i].cup.Position = startP * (cups [i].right ? mult : Vector2.One);
                cups [i].startDelay = -100;
                cups [i].bounceCount = -1;
                continue;
            }
            cups [i].cup.Modulate = cups [i].cup.Modulate.Lerp(Main.colorYellow, Main.deltaTime * 0.1f);
            if (cups [i].bounce == null || cups [i].bounce.done)
            {
                cups [i].bounceCount++;
                // After bounces 0 to 3 the cup waits 60 frames, fading toward clear, and is then
                // placed again.
                if(cups[i].bounceCount >= 4)
                {
                    cups [i].startDelay = 60;
                    continue;
                }
                // Each arc moves 30 to 40 pixels across, leftward for right cups, and lands 10
                // below the battle's Y; bounce 0 uses 30 and 80, later bounces 180 and a random 90
                // to 130, less 20 when hard.
                cups [i].bounce = Coroutine.Start(Common.Arc(cups [i].cup, cups [i].cup.GlobalPosition, cups [i].bounceCount == 0 ? 30 : 180, new(cups [i].cup.GlobalPosition.X + GD.RandRange(30, 40) * (cups [i].right ? -1 : 1), BattleDR.current.GlobalPosition.Y + y), cups [i].bounceCount == 0 ? 80 : GD.RandRange(90, 130) + (hard ? -20 : 0)), cups [i].cup);
                cups [i].bounce.onEnd += Shake;
            }
        }
    }
    /// <summary>
    /// As each arc's onEnd handler, it shatters the first cup in the list whose bounce is done, if
    /// that cup's cooldown allows.
    /// </summary>
    void Shake()
    {
        Audio.PlaySound(bounceSound);
        CameraController.Shake(5, 1);
        for (int i = 0; i < cups.Count; i++)
        {
            if (cups [i].bounce?.done == true)
            {
                CupShot(null, cups [i].cup);
                break;
            }
        }
    }
}
