/*
 * Runs a fox boss pattern as a frame-driven state machine in _Process: a start delay, a phase that
 * steps the board through offsets while moving the fox relative to the soul, then the DashAttack
 * coroutine stepped once per frame. The coroutine and _Process share state, cd, bulletTime and the
 * parallel bombs and bombTime lists, and DashAttack writes state and cd itself on its way out.
 * Most timers count seconds through Seconds, while DashAttack's waits count Main.deltaTime units
 * directly.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public partial class FoxSpecial:Node2D
    {
    [Export]
    Entity fox;
    [Export]
    Node2D[] fireBullets;
    [Export]
    Node2D[] points;
    [Export]
    Node2D blueRing;
    [Export]
    CollisionShape2D[] shapes;
    [Export]
    PackedScene warning, bomb, bombAnim, circleSmall;

    float startDelay = 20f, cd;
    float bulletTime;

    Vector2 foxPos = new Vector2(0f, -63f);

    int state;

    /// <summary>
    /// bombs and bombTime are parallel: index i in both refers to one bomb animation and its
    /// remaining seconds, so every add and remove must touch both lists.
    /// </summary>
    private List<Node2D> bombs = new List<Node2D>();
    private List<float> bombTime = new List<float>();
    const float sideBulletSpd = 0.4f;
    Vector2 startP;
    public override void _EnterTree()
        {
        fox.Modulate = Main.colorClear; // just to be safe :)
        // startP keeps the fox's position from entry; DashAttack only uses the sign of its X to
        // bias the dash side.
        startP = fox.Position;
        DWMenu.instance.bulletBoard.SelfModulate = Main.colorBlack;
        // The collision shapes' parent keeps processing even while the tree is paused.
        shapes[0].GetParent().ProcessMode = ProcessModeEnum.Always;
        }

    IEnumerator routine;
    // This pattern counts its timers in seconds, while Main.deltaTime counts 60ths of one.
    static float Seconds => Main.deltaTime / 60f;

    private IEnumerator DashAttack()
        {
        // A random value in -200..200 is added to the sign of the fox's start X before taking the
        // sign, so the start side only tips the result when the random part is small.
        int dir = Math.Sign(Main.RandomRange(-200f, 200f) + Math.Sign(startP.X));
        // The warning sits 24 pixels on the -dir side, the same side the fox is later moved 100
        // pixels toward.
        Node2D tempWarning = NewBullet(warning, fox.GlobalPosition + (Vector2.Right * 24f) * -dir);
        // This local shadows the field of the same name and freezes the fox's position at the
        // start of the dash, so later spawns ignore the fox's move.
        Vector2 foxPos = fox.GlobalPosition;
        float t = -0.5f;
        for (int i = 0; i < 4; i++)
            {
            // i of 0 and 1 aim at points[0], i of 2 and 3 at points[2]; point becomes a 16-pixel
            // direction toward that marker.
            int index = i > 1 ? 2 : 0;
            Vector2 point = (points[index].GlobalPosition - foxPos).Normalized();
            point *= 16f;
            // Each bomb lands at foxPos plus dir times point.X horizontally, then minus point for
            // even i and plus point for odd i, giving a mirrored pair per marker. Example: point
            // (16, 0) with dir 1 gives offsets (0, 0) and (32, 0).
            NewBullet(bomb, foxPos + Vector2.Right * dir * point.X + point * (i % 2 == 1 ? 1f : -1f));
            // Only the bombAnim copy is tracked for timed removal; the bomb instance stays a
            // child.
            bombs.Add(NewBullet(bombAnim, foxPos + Vector2.Right * dir * point.X + point * (i % 2 == 1 ? 1f : -1f)));
            // Lifetimes come out as 2.5, 2.75, 3 and 3.25 seconds, and they only tick down in
            // state 4 once cd is spent.
            bombTime.Add(3f + t);
            t += 0.25f; //-0.5, -0.25, 0, 0.25 so it's perfect :)
            // Waits 12 Main.deltaTime units between bombs, a fifth of a second at sixty units per
            // second.
            for (float f = 0; f < 12; f += Main.deltaTime) yield return null;
            }
        GlobalPosition = foxPos;
        for (float f = 0; f < 12; f += Main.deltaTime) yield return null;

        tempWarning.QueueFree();
        // instantly warp to the warned position without fading :)
        fox.GlobalPosition -= new Vector2(100f * dir, 0f);
        fox.Modulate = Main.colorWhite;

        CameraController.Transition(new Color("363636ff"), 30, startColor: new Color("000000ff"));

        GetTree().CallGroup("follow", "set", Node2D.PropertyName.Position, new Vector2(0f, 0f));
        // Only circles inside the board shrunk by 19 pixels on every edge are fired, each along
        // its own rotation at sideBulletSpd.
        Node2D[] bullets = GetTree().GetNodesInGroup("circle").Cast<Node2D>().ToArray();
        for (int i = 0; i < bullets.Length; i++)
            {
                // no more spamming the invisible boundaries :)
                if (bullets[i].GlobalPosition.X > BattleDR.current.activeBoard.boardSize.X / -2f + 19f
                && bullets[i].GlobalPosition.X < BattleDR.current.activeBoard.boardSize.X / 2f - 19f
                && bullets[i].GlobalPosition.Y > BattleDR.current.activeBoard.boardSize.Y / -2f + 19f
                && bullets[i].GlobalPosition.Y < BattleDR.current.activeBoard.boardSize.Y / 2f - 19f)
                bullets[i].Call("Shoot", Vector2.Right.Rotated(bullets[i].Rotation) * sideBulletSpd, Vector2.Zero, 0f);
            }
        // These hitboxes stay on until the blue ring has finished growing.
        foreach(CollisionShape2D shape in shapes)
            shape.Disabled = false;
        Audio.PlaySound("punch_a.wav");
        CameraController.Shake(3f, 0.1f);

        for (float f = 0; f < 60; f += Main.deltaTime) yield return null;

        // The position argument is overwritten at once with this node's GlobalPosition, which was
        // set to foxPos earlier in this routine.
        NewBullet(warning, foxPos + new Vector2(40f * -dir, -15f)).GlobalPosition = GlobalPosition;
        NewBullet(circleSmall, foxPos + new Vector2(40f * -dir, -15f)).GlobalPosition = GlobalPosition;
        for (float f = 0; f < 60; f += Main.deltaTime) yield return null;
        Audio.PlaySound("cannon.wav");
        CameraController.Shake(10f, 0.5f);
        // AddChild appends, so the last child is the duplicated ring.
        AddChild(blueRing.Duplicate());
        Node2D blue = GetChild<Node2D>(GetChildCount() - 1);

        blue.GlobalPosition = foxPos + new Vector2(-40f * dir, -15f);
        blue.Visible = true;
        yield return null;
        BattleDR.current.soulController.state = 0;
        // Grows 4 scale units per second until X reaches 10; from a scale of 1 that takes 2.25
        // seconds.
        while(blue.Scale.X < 10f)
            {
            blue.Scale += new Vector2(4f * Seconds, 4f * Seconds);
            yield return null;
            }
        DWMenu.instance.bulletBoard.SelfModulate = Main.colorWhite;
        foreach (CollisionShape2D shape in shapes)
            shape.Disabled = true;
        // Resets to state 0 with bulletTime 2; unless MainBG.freeze is set, state becomes 4 so the
        // next frame resumes this routine past the yield below, otherwise state stays 0 and cd is
        // set to 15.
        state = 0;
        bulletTime = 2f;
        GlobalPosition = foxPos;
        blue.Visible = false;
        if (!MainBG.freeze)
            state = 4;
        else
            cd = 15f;
        yield return null;
        // Hides the fox back at (0, -63), the same value as the foxPos field.
        fox.GlobalPosition = new Vector2(0f, -63f);
        fox.Modulate = Main.colorClear;

        BattleDR.current.soulController.state = 5;
        }

    /// <summary>
    /// Instances the scene as a child, then sets its global position so placement is in world
    /// space, and forces Inherit so it takes its process mode from this node whatever the scene
    /// saved.
    /// </summary>
    private Node2D NewBullet(in PackedScene prefab, Vector2 pos)
        {
        Node2D newBullet;
        AddChild(newBullet = prefab.Instantiate<Node2D>());
        newBullet.GlobalPosition = pos;
        newBullet.ProcessMode = ProcessModeEnum.Inherit;
        return newBullet;
        }

    /// <summary>
    /// Same as the scene overload but copies an existing node, so the copy takes its process mode
    /// from this node rather than from the template.
    /// </summary>
    private Node2D NewBullet(in Node2D template, Vector2 pos)
        {
        Node2D newBullet;
        AddChild(newBullet = (Node2D)template.Duplicate());
        newBullet.GlobalPosition = pos;
        newBullet.ProcessMode = ProcessModeEnum.Inherit;
        return newBullet;
        }

    public override void _Process(double delta)
        {
        switch (state)
            {
            // startDelay counts down in seconds but snaps back to 20 on any frame when attacks are
            // not allowed.
            case 0: // start delay for normal attacks
                if(!BattleDR.current.allowAttack)
                    startDelay = 20f;
                if (startDelay > 0f)
                    startDelay -= Seconds;
                else
                    {
                    state = 2; // skip the dumb bullets, start with the alleyway, this way the player can dodge the actual threatening bullets
                    cd = 3.75f;
                    bulletTime = 0f;
                    }
                break;
            case 1: // dumb bullets (technically unused lmao)
                if (bulletTime > 0f)
                    {
                    bulletTime -= Seconds;
                    return;
                    }
                state = 2;
                cd = 3.75f;
                bulletTime = 0f;
                break;
            case 2: // pre alleyway
                if (cd > 0f)
                    {
                    cd -= Seconds;
                    return;
                    }
                // The first frame cd is zero or below runs one board move; cd of -100 blocks a
                // repeat unless a branch rearms cd to 2 seconds.
                if (cd > -50f)
                    {
                    cd = -100f;
                    BattleDR.current.soulController.state = 0;

                    Vector2 position = BattleDR.current.elementsCurrent.position;
                    // Each branch compares the board's current offset exactly: Y of 0 moves it to
                    // Y 26, Y of 26 shifts X to 23, and any other value returns it to the origin,
                    // hands the soul state 1 and starts state 3.
                    if(position.Y == 0f)
                        {
                        shapes[2].Disabled = shapes[3].Disabled = false;
                        position.Y = 26f;
                        BattleDR.current.elementsCurrent.SetPositionTransition(position, 0.5f, null);
                        cd = 2f;
                        }
                    else if(position.Y == 26f)
                        {
                        shapes[5].Disabled = false;
                        position.X = 23f;
                        BattleDR.current.elementsCurrent.SetPositionTransition(position, 0.5f, null);
                        cd = 2f;
                        }
                    else
                        {
                        shapes[4].Disabled = shapes[6].Disabled = false;
                        position.X = 0f;
                        position.Y = 0f;
                        BattleDR.current.elementsCurrent.SetPositionTransition(position, 0.5f, null);
                        BattleDR.current.soulController.state = 1;

                        state = 3;
                        bulletTime = 0f;
                        }
                    }
                break;
            case 3: // alleyway
                if (bulletTime > 0f)
                    {
                    bulletTime -= Seconds;
                    return;
                    }
                bulletTime = 0f;
                // The dash starts only once no "circle" node remains; MoveNext runs its first step
                // this frame, spawning the warning and first bomb.
                if(GetTree().GetNodesInGroup("circle").Count == 0) 
                    {
                    // switch between dash attack and comeback :)
                    state = 4;
                    routine = DashAttack();
                    routine.MoveNext();
                    break;
                    }
                // Seconds / -0.01 equals -100 * Seconds, so the fox moves away from the soul by
                // that multiple of their offset; at one Main.deltaTime unit that is about 1.67, so
                // a fox at 0 with the soul at 10 ends at -16.7.
                fox.GlobalPosition += (BattleDR.current.soul.GlobalPosition - fox.GlobalPosition) * (Seconds / -0.01f);
                // Each fire bullet's rotation drops by pi/8 radians per second.
                for (int i = 0; i < fireBullets.Length; i++)
                    fireBullets[i].Rotation -= (float)(Math.PI / 8f * Seconds);
                break;
            case 4:
                if (cd > 0f)
                    {
                    cd -= Seconds;
                    return;
                    }
                // routine becomes null after its last step, so state 4 then only ages bombs.
                if (routine != null)
                    {
                    if (!routine.MoveNext())
                        {
                        routine = null;
                        }
                    }
                if(bombs.Count > 0)
                    {
                    // Walking backwards keeps RemoveAt from shifting entries not yet visited.
                    for(int i = bombs.Count - 1; i > -1; i--)
                        {
                        bombTime[i] -= Seconds;
                        if(bombTime[i] <= 0f)
                            {
                            bombs[i].QueueFree();
                            bombTime.RemoveAt(i);
                            bombs.RemoveAt(i);
                            }
                        }
                    }
                break;
            }
        }

    /// <summary>
    /// Resets the board tint and frees every tracked bomb animation, clearing both lists together
    /// so they stay aligned.
    /// </summary>
    void Bombs()
        {
        DWMenu.instance.bulletBoard.SelfModulate = Main.colorWhite;
        for (int i = 0; i < bombs.Count; i++)
            {
            bombs[i].QueueFree();
            }
        bombs.Clear();
        bombTime.Clear();
        }

    public override void _ExitTree()
        {
        // Clears any camera tint left by the dash with a zero-length transition.
        CameraController.Transition(Main.colorClear, 0f);
        }
    }
