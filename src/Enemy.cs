/*
 * An overworld enemy that moves in one of several patterns, notices the player inside a radius,
 * chases them and starts a battle on contact. _EnterTree runs one-time setup: it may free the node
 * based on save flags, rewrite the movement type, hook the trigger signals and seed the first
 * waypoint leg. _Process then drives an Unaware, Noticed, Chase state machine through the shared
 * cooldown, noticeCD and lastCD timers, while Chest and Sentinel types skip the state machine and
 * run their own routines. A water bullet knocks the enemy away and frees it, and StartBattle
 * gathers linked enemies and queues linked nodes to be freed when this one leaves the tree.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public partial class Enemy : Entity, Interacteable
{
    /// <summary>
    /// Loaded once for every enemy and played when an Unaware enemy notices the player.
    /// </summary>
    private static readonly AudioStream noticedSound = GD.Load<AudioStream>("res://Audio/Sounds/snd_b.wav");
    [Export]
    private MovementType movementType = MovementType.Wander;
    [Export]
    private Vector2 circleMulti = Vector2.One;
    [Export]
    private float radius = 120;
    [Export]
    private float moveTime = 100;
    [Export]
    private float circleState;

    [Export]
    private Godot.Collections.Array<IDs> additionalEnemies;
    [Export]
    public StringName battleAnim = "Hurt";
    [Export]
    public Animations idleAnim;
    [Export]
    public SaveFile.Flags flag, spawn = SaveFile.Flags.None, despawn = SaveFile.Flags.None;
    [Export]
    Node2D[] points, linked;

    [Export]
    int current;
    [Export]
    int battleMessageIntro = -1;
    [Export]
    public Respawn respawnType;
    /// <summary>
    /// Filled by StartBattle and freed in _ExitTree.
    /// </summary>
    List<Node2D> destroy = new List<Node2D>();
    [Export]
    bool smooth = true, immuneToWater;
    /// <summary>
    /// Both arrays are built lazily from extras the first time SentinelBehavior runs.
    /// </summary>
    Node2D[] extraNodes;
    Sprite2D[] extraSprites;
    static readonly StringName[] chestAnims = { "Hide", "LookLeft", "LookRight", "Show", "Bite" };

    /// <summary>
    /// Sentinel recoil values: the gun sprite's offset inside the range and its scale right after a
    /// shot.
    /// </summary>
    Vector2[] extraVector;
    /// <summary>
    /// Start and end of the current waypoint leg; progress interpolates between them.
    /// </summary>
    Vector2 last, next;
    /// <summary>
    /// cooldown is reused per mode: idle wait in Wander, remaining leg time on paths, the Noticed
    /// delay, and an upward counter to 100 for Hidden.
    /// </summary>
    float cooldown = 180,
    noticeCD = 30;
    State state;
    /// <summary>
    /// Holds the path cooldown across Noticed and Chase so the leg timing can resume afterwards.
    /// </summary>
    float? lastCD;
    /// <summary>
    /// back is the BackAndForth direction and also alternates the idle Chest glance; setUp makes
    /// the setup run once.
    /// </summary>
    bool back, setUp;
    public static readonly StringName waterTag = "WaterBullet";

    public enum MovementType
    {
        None,
        Wander,
        LoopAround,
        BackAndForth,
        Circle,
        Chest,
        Root,
        Hidden,
        Sentinel
    }

    public enum Respawn
    {
        No,
        NoMoney,
        HalfMoney
    }

    public enum State
    {
        Unaware,
        Noticed,
        Chase
    }

    public override void _EnterTree()
    {
        // Placed before the setUp guard, so the sentinel values are forced each time the node
        // enters the tree.
        if (id == IDs.DarkSentinel)
        {
            movementType = MovementType.Sentinel;
            immuneToWater = true;
            if (radius < 150)
            {
                radius = 150;
            }
        }
        base._EnterTree();
        // Re-entering the tree skips setup, which keeps the signal handlers from being connected
        // twice.
        if (setUp)
        {
            return;
        }
        setUp = true;
        // The enemy is freed if it was beaten and must not respawn, or if the spawn and despawn
        // conditions rule it out.
        if ((flag != default && SaveFile.current.flags.Contains(flag) && respawnType == Respawn.No)
            || !SaveFile.CanDo(new Godot.Collections.Array<SaveFile.Flags>() { spawn }, new Godot.Collections.Array<SaveFile.Flags>() { despawn }))
        {
            QueueFree();
            return;
        }
        if (movementType is MovementType.LoopAround or MovementType.BackAndForth)
        {
            cooldown = moveTime;
        }
        // With two points, looping A to B to A covers the same route as back and forth without the
        // direction bookkeeping.
        if (movementType == MovementType.BackAndForth && points.Length == 2)
        {
            movementType = MovementType.LoopAround;
        }
        if (movementType == MovementType.Chest)
        {
            currentAnim = Animations.Hide;
        }
        if (movementType == MovementType.Hidden)
        {
            Visible = false;
            currentAnim = Animations.Hide;
        }
        trigger.BodyEntered += OnTouch;
        trigger.AreaEntered += AreaEnter;
        trigger.CollisionMask = 129;
        // Example: current 0 with three points gives last = points[0] and next = points[1], and
        // current becomes 1, the index of next.
        if (points?.Length > 0)
        {
            last = points[current].GlobalPosition;

            int nextIndex = (int)Main.Repeat(current + 1, points.Length);
            next = points[nextIndex].GlobalPosition;
            current = nextIndex;
        }
    }

    public override void _Process(double delta)
    {
        // Nothing updates while the text box is visible, including the base Entity update.
        if (TextSystem.instance.Visible) { return; }
        base._Process(delta);
        // No behaviour runs during the first 30 units of liveTime.
        if (liveTime < 30f)
        {
            return;
        }

        if (noticeCD > 0)
        {
            noticeCD -= Main.deltaTime;
        }
        if (movementType == MovementType.Chest)
        {
            ChestBehavior();
            return;
        }
        if (movementType == MovementType.Sentinel)
        {
            SentinelBehavior();
            return;
        }
        if (movementType == MovementType.None)
        {
            return;
        }
        switch (state)
        {
            case State.Unaware:
                // Noticing waits for noticeCD to expire and for the player to have input.
                if (noticeCD > 0 || !Player.instance.canInput)
                {
                    return;
                }
                if (radius > 0 && GlobalPosition.DistanceTo(Player.entity.GlobalPosition) < radius)
                {

                    // The path cooldown is saved, and 30 becomes the time spent in Noticed facing
                    // the player before the chase begins.
                    lastCD = cooldown;
                    cooldown = 30;
                    Emoticon(Emoticons.Exclaim, false);
                    Audio.PlaySound(noticedSound, 1, 1);
                    state = State.Noticed;
                    // A Hidden enemy reveals itself and plays Show instead of idling.
                    if (movementType == MovementType.Hidden)
                    {
                        StopMoving();
                        currentAnim = Animations.Show;
                        anim.Play(animStrings[Animations.Show]);
                        Visible = true;
                        return;
                    }
                    StopMoving(idleAnim);
                    return;
                }
                if (lastCD != null)
                {
                    lastCD = null;
                }
                switch (movementType)
                {

                    case MovementType.Circle:
                        // Example: moveTime 100 and circleState 25 give 90 degrees, so the target
                        // is startPos plus (0, circleMulti.Y), which the enemy eases toward.
                        circleState = Main.Repeat(circleState + Main.deltaTime, moveTime);
                        float angle = Mathf.DegToRad(Mathf.Lerp(0, 360, circleState / moveTime));
                        Vector2 pos = startPos + new Vector2(Mathf.Cos(angle) * circleMulti.X, Mathf.Sin(angle) * circleMulti.Y);
                        LookAt(pos);
                        GlobalPosition = GlobalPosition.Lerp(pos, Main.deltaTime * 0.065f);
                        break;
                    case MovementType.Hidden:
                        // cooldown counts up to 100, and from then on the enemy is held at
                        // startPos; Chase sets it to 0 so the return waits.
                        StopMoving(Animations.Hide);
                        if (cooldown < 100)
                        {
                            cooldown += Main.deltaTime;
                        }
                        else
                        {
                            GlobalPosition = startPos;
                        }
                        break;
                    case MovementType.None:
                        StopMoving();
                        break;
                    default:
                        // When the Entity is not auto-moving, the enemy waits out cooldown and
                        // then walks to a random point; with radius 120 that is up to 40 units on
                        // each axis from startPos.
                        if (moving == null)
                        {
                            if (cooldown < 0)
                            {
                                Vector2 newPos = startPos + new Vector2(Main.RandomRange(-radius, radius), Main.RandomRange(-radius, radius)) / 3;
                                DoAutoMove(newPos, 0.5f, Animations.Walk, Animations.Idle);
                                cooldown = Main.RandomRange(120, 250);
                            }
                            else
                            {
                                currentAnim = idleAnim;
                                cooldown -= Main.deltaTime;
                            }

                        }
                        else
                        {
                            anim.Play(animStrings[Animations.Walk]);
                        }
                        break;

                    case MovementType.LoopAround:
                    case MovementType.BackAndForth:
                        // Position is set directly on these paths, so velocity is cleared.
                        Velocity = Vector2.Zero;
                        if (cooldown < 0)
                        {
                            currentAnim = idleAnim;
                            // The new leg starts from the actual position, since the lerped
                            // movement can lag behind the waypoint.
                            last = GlobalPosition;
                            if (back)
                            {
                                current--;
                                if (current < 0)
                                {
                                    back = false;
                                    current = 0;
                                }
                            }
                            else
                            {
                                // Example: BackAndForth with three points reaches current 3, turns
                                // back and goes to index 1, while LoopAround wraps to 0.
                                current++;
                                if (current == points.Length)
                                {
                                    if (movementType == MovementType.BackAndForth)
                                    {
                                        back = true;
                                        current -= 2;
                                        if (current < 0)
                                        {
                                            current = 0;
                                            back = false;
                                        }
                                    }
                                    else
                                    {
                                        current = 0;
                                    }
                                }
                            }
                            next = points[current].GlobalPosition;
                            cooldown = moveTime;
                        }
                        else
                        {
                            currentAnim = Animations.Walk;
                            anim.Play(animStrings[Animations.Walk]);
                            // progress is the fraction of the leg covered: with moveTime 100 and
                            // cooldown 25 it is 0.75, eased by SmoothStep when smooth is set.
                            float progress = 1 - Mathf.Clamp(cooldown / moveTime, 0, 1);
                            if (smooth) progress = Mathf.SmoothStep(0, 1, progress);
                            // A tiny radius follows the eased point exactly, otherwise the enemy
                            // drifts toward it and lags.
                            if (radius < 10)
                            {
                                GlobalPosition = last.Lerp(next, progress);
                            }
                            else
                            {
                                GlobalPosition = GlobalPosition.Lerp(last.Lerp(next, progress), Main.deltaTime * 0.1f);
                            }

                            cooldown -= Main.deltaTime;
                            LookAt(next);
                        }
                        break;
                }
                break;
            case State.Noticed:
                // The enemy faces the player until the notice delay runs out, then switches to
                // Chase.
                if (cooldown > 0)
                {
                    LookAt(Player.entity.GlobalPosition);
                    cooldown -= Main.deltaTime;
                    return;
                }
                state = State.Chase;
                break;
            case State.Chase:
                // The chase lasts only while the player is in range and the enemy stays within
                // radius of its start.
                if (GlobalPosition.DistanceTo(Player.entity.GlobalPosition) < radius && GlobalPosition.DistanceTo(startPos) < radius)
                {
                    currentAnim = Animations.Walk;
                    anim.Play(animStrings[Animations.Walk]);
                    Velocity = GlobalPosition.DirectionTo(Player.entity.GlobalPosition) * baseSpeed;
                    LookAt(Player.entity.GlobalPosition);
                    return;
                }
                // Timers are restored: Hidden restarts its return count, other types resume a
                // saved cooldown above 10 or wait 30, and noticeCD stops an instant re-notice.
                if (movementType == MovementType.Hidden)
                {
                    cooldown = 0;
                }
                else if (lastCD is > 10)
                {
                    cooldown = (float)lastCD;
                    lastCD = null;
                }
                else
                {
                    cooldown = 30;
                }
                noticeCD = 30;
                state = State.Unaware;
                StopMoving(idleAnim);
                break;
        }
    }
    void SentinelBehavior()
    {
        // Needs extras[0], extras[1] and extras[5] to exist.
        extraSprites ??= new Sprite2D[] { extras[0] as Sprite2D };
        extraNodes ??= new Node2D[] { extras[0] as Node2D, extras[1] as Node2D };
        extraVector ??= new Vector2[] { new Vector2(29, 0), new Vector2(0.8f, 1.5f) };
        // dangerZoneCD is renewed to 5 each frame in range, so the grab sound and shake play only
        // when it had run out, and the first shot waits 40.
        if (Player.instance.controlling.GlobalPosition.DistanceTo(GlobalPosition) < radius)
        {
            if (Player.instance.dangerZoneCD <= 0)
            {
                Audio.PlaySound("snd_grab.wav");
                Shake();
                noticeCD = 40;

            }
            Player.instance.dangerZoneCD = 5;
            extraSprites[0].Offset = extraSprites[0].Offset.Lerp(extraVector[0], Main.deltaTime * 0.2f);
            extraSprites[0].LookAt(Player.entity.soul.GlobalPosition);
            extraSprites[0].Scale = extraSprites[0].Scale.Lerp(Vector2.One, Main.deltaTime * 0.1f);
            // Each shot sets the sprite to the recoil scale, which eases back to one over the next
            // frames.
            if (noticeCD <= 0)
            {
                Shake();
                Audio.PlaySound("snd_curtgunshot.ogg", 1, 0.7f);
                noticeCD = GD.RandRange(40, 120);
                MoveAhead bullet = (MoveAhead)BattleDR.NewBullet(extras[5] as Node2D, extraNodes[1].GlobalPosition, Room.current);
                bullet.speed = extraNodes[1].GlobalPosition.DirectionTo(Player.entity.soul.GlobalPosition);
                bullet.ZIndex = 1;
                bullet.lifeTime = radius * 2;
                extraSprites[0].Scale = extraVector[1];
            }
        }
        else
        {
            extraSprites[0].Offset = extraSprites[0].Offset.Lerp(Vector2.Zero, Main.deltaTime * 0.1f);
            extraSprites[0].Scale = extraSprites[0].Scale.Lerp(Vector2.One, Main.deltaTime * 0.1f);
        }
    }
    void ChestBehavior()
    {
        // The chest looks toward the player's side and shakes every 300 units while they stay
        // near, otherwise it glances left and right at random intervals.
        if (Player.instance.controlling.GlobalPosition.DistanceTo(GlobalPosition) < radius)
        {
            if (Player.instance.controlling.GlobalPosition.X < GlobalPosition.X)
            {
                anim.Play(chestAnims[1]);
            }
            else
            {
                anim.Play(chestAnims[2]);
            }
            if (noticeCD <= 0)
            {
                Shake(10, 2);
                noticeCD = 300;
            }
        }
        else if (noticeCD <= 0)
        {
            anim.Play(chestAnims[back ? 1 : 2]);
            back = !back;
            noticeCD = GD.RandRange(60, 300);
        }
    }
    public override void _PhysicsProcess(double delta)
    {
        // Physics is paused during text, like _Process.
        if (TextSystem.instance.Visible) { return; }
        base._PhysicsProcess(delta);
    }
    void OnTouch(Node other)
    {
        // A water hit disables ProcessMode, so a knocked-back enemy cannot start a battle.
        if (other == Player.entity && Room.current.lifeTime >= 60 && ProcessMode == ProcessModeEnum.Inherit)
        {
            StartBattle();
        }
    }

    void StartBattle()
    {
        additionalEnemies.Insert(0, id);
        int i;
        // Linked enemies join only while the list holds fewer than three; enemies left out are
        // neither added nor freed, and other nodes are always freed.
        if (linked?.Length > 0)
        {
            for (i = 0; i < linked.Length; i++)
            {
                if (GodotObject.IsInstanceValid(linked[i]))
                {
                    if (linked[i] is Enemy enemy)
                    {
                        if (additionalEnemies.Count < 3)
                        {
                            additionalEnemies.Add(enemy.id);
                            destroy.Add(linked[i]);
                        }
                    }
                    else
                    {
                        destroy.Add(linked[i]);
                    }
                }
            }
        }
        _ = Coroutine.Start(BattleDR.StartBattle(this, false, additionalEnemies.ToArray(), new List<Entity>(1) { this },
            null, false, battleMessageIntro));
    }

    public override void _ExitTree()
    {
        // Linked nodes are freed once this enemy leaves the tree, skipping any already freed.
        for (int i = 0; i < destroy.Count; i++)
        {
            if (GodotObject.IsInstanceValid(destroy[i]))
            {
                destroy[i].QueueFree();
            }
        }
    }
    void AreaEnter(Node other)
    {
        if (other.HasMeta(waterTag))
        {
            if (!immuneToWater)
            {
                // A bullet left of the enemy pushes it right and up; anim keeps running while the
                // node is disabled, and SetDeferred delays the change until after the signal
                // callback.
                _ = Coroutine.Start(HitByWater(((Node2D)other).GlobalPosition.X < GlobalPosition.X), this);
                anim.ProcessMode = ProcessModeEnum.Always;
                anim.Play("Hurt");
                SetDeferred(PropertyName.ProcessMode, (int)ProcessModeEnum.Disabled);
                immuneToWater = true;
            }

            // The bullet is removed even when the enemy is immune.
            CommonEvents.DestroyWaterBullet(other);
        }
    }
    IEnumerator HitByWater(bool fromLeft)
    {
        // Time sums deltaTime up to 300, so the enemy drifts about 600 units on each axis before
        // it is freed.
        Vector2 dir = new Vector2(fromLeft ? 1 : -1, -1) * 2;

        for (float time = 0; time < 300; time += Main.deltaTime)
        {
            if (!IsInstanceValid(this))
            {
                yield break;
            }
            GlobalPosition += dir * Main.deltaTime;
            yield return null;
        }
        QueueFree();
    }

    public void Interact()
    {
        // The chest reacts and then runs OnTouch, which starts a battle only if the controlled
        // node is Player.entity.
        if (movementType == MovementType.Chest)
        {
            Audio.PlaySound("snd_locker_ch1.wav");
            Shake(10, 1);
            OnTouch(Player.instance.controlling);
        }
        // Other enemies answer nothing, so input goes back.
        else Player.instance.canInput = true;
    }
}
