/*
 * Runs a wrench attack as a three-state machine in _Process: the caller's entity is hidden while a
 * wrench arcs onto a nut, pauses, then turns the nut in 60-degree steps. The turn direction is
 * chosen once, from the soul's side of the nut. The board pivot turns half as far the other way.
 * The cd field is a timer reused by every state, and spawned screws are kept so they can be freed
 * on exit.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

public partial class WrenchSpin : Node2D
{
    [Export] private Sprite2D nut;
    [Export] private Sprite2D wrench;
    [Export] private Node2D bullet;

    /// <summary>
    /// Counts up during the arc, down during the ready pause, and up to angle as the rotation
    /// ease-in.
    /// </summary>
    private float cd;
    /// <summary>
    /// Absolute nut angle to reach; it starts at 0, so the first target is 60 or -60 degrees.
    /// </summary>
    private float nextTarget;
    private float wait;
    private int state; // 0: appear, 1: ready, 2: rotate
    private Entity entity;
    private Vector2 mid;
    private Vector2 target = new(0, -50);
    private List<Node> screws = [];
    private bool flip;
    /// <summary>
    /// Set after a silent continuation, so the next arrival always drops screws and two skips never
    /// happen in a row.
    /// </summary>
    private bool stop;

    const float startTime = 45f;
    const float speed = 2;
    const float angle = 60;

    public override void _EnterTree()
    {
        entity = BattleDR.current.activeBoard.caller.entity;
        entity.Visible = false;
        wrench.GlobalPosition = entity.GlobalPosition;
        target += nut.GlobalPosition;
        // Bezier control point raised 100 above the midpoint to make an arc: entity (0,0) and nut
        // (200,0) give mid (100,-100) and target (200,-50).
        mid = wrench.GlobalPosition.Lerp(nut.GlobalPosition, .5f) + Vector2.Up * 100;

        Audio.PlaySound("snd_jump_ch1.wav", 1f);
    }

    public override void _ExitTree()
    {
        entity.Visible = true;

        // Screws spawned by this attack are freed with it.
        foreach (var item in screws)
        {
            item.QueueFree();
        }

        BattleDR.current.soul.TopLevel = true;
    }

    public override void _Process(double delta)
    {
        switch (state)
        {
            case 0: // appear
                if (cd <= startTime)
                {
                    // t is read before cd grows, so the first frame sits at the start and the
                    // clamp pins the final frame at 1.
                    var t = Mathf.Min(cd / startTime, 1);
                    cd += Main.deltaTime;
                    wrench.RotationDegrees = Mathf.Lerp(0, -180, t);
                    wrench.GlobalPosition = Common.Beizier(entity.GlobalPosition, mid, target, t);
                }
                else
                {
                    // Attach to the nut and get ready
                    state = 1;
                    cd = 30;
                    CameraController.Shake(10, 1);
                    Audio.PlaySound("snd_screenshake.wav", 1f);
                    // Keeping the global transform leaves the wrench in place while it now turns
                    // with the nut.
                    wrench.Reparent(nut, true);
                }
                break;

            case 1: // ready
                if (cd > 0)
                {
                    cd -= Main.deltaTime;
                }
                else
                {
                    // start move
                    state = 2;
                    cd = 0;

                    // Within 1 unit of the nut's X the side is unclear, so the direction is
                    // random; otherwise a soul on the left flips to a negative turn.
                    if (Mathf.Abs(BattleDR.current.soul.GlobalPosition.X - nut.GlobalPosition.X) <= 1f)
                    {
                        flip = Main.RandomRange(0, 100) > 50;
                    }
                    else
                    {
                        flip = BattleDR.current.soul.GlobalPosition.X < nut.GlobalPosition.X;
                    }

                    GetTarget();
                }
                break;

            case 2: // rotate
                if (wait > 0)
                {
                    wait -= Main.deltaTime;
                    break;
                }

                if (cd < angle)
                {
                    cd += Main.deltaTime;
                }

                // Speed ramps linearly with cd, so the angle turned is cd²/60 and the first step
                // reaches exactly 60 degrees as cd hits 60; later steps without a reset run at the
                // full 2.
                nut.RotationDegrees += Main.deltaTime * Mathf.Min(1, cd / angle) * (flip ? -1 : 1) * speed;
                DWMenu.instance.bulletBoardPivot.RotationDegrees = -nut.RotationDegrees / 2;

                // Clockwise checks >= and counter-clockwise checks <=, so overshooting the target
                // still counts as reached.
                if ((flip && nut.RotationDegrees <= nextTarget) || (!flip && nut.RotationDegrees >= nextTarget))
                {
                    // A random arrival just keeps turning to the next target with no shake, pause
                    // or screws.
                    if (!stop && Main.RandomRange(0, 100) >= 50)
                    {
                        // Just chillin'..
                        stop = true;
                        GetTarget();
                    }
                    else
                    {
                        Audio.PlaySound("snd_screenshake.wav", 1);
                        stop = false;
                        CameraController.Shake(15, 1);
                        // Pause 30 before turning again, and reset cd so the next step eases in.
                        wait = 30;
                        cd = 0;
                        GetTarget();
                        for (int i = 0; i < 3; i++)
                        {
                            var screw = (MoveAhead)BattleDR.NewBullet(bullet, Vector2.Zero, BattleDR.current);
                            screw.ZIndex = 4096;
                            screw.Scale *= .8f;
                            screw.RotationDegrees = Main.RandomRange(0, 360);
                            float spawnX;

                            if (i == 0)
                            {
                                spawnX = Main.RandomRange(-BattleDR.current.activeBoard.boardSize.X / 2.1f, BattleDR.current.activeBoard.boardSize.X / 2.1f);
                            }
                            else if (wrench.GlobalPosition < nut.GlobalPosition)
                            {
                                spawnX = Main.RandomRange(0, BattleDR.current.activeBoard.boardSize.X / 2.1f);
                            }
                            else
                            {
                                spawnX = Main.RandomRange(-BattleDR.current.activeBoard.boardSize.X / 2.1f, 0);
                            }

                            // Each screw starts 15 higher than the previous one, at -100, -115 and
                            // -130.
                            screw.GlobalPosition = GlobalPosition + new Vector2(spawnX, -100 - 15 * i);
                            screw.speed *= Main.RandomRange(.9f, 1.1f);
                            screws.Add(screw);
                        }
                    }
                }
                break;
        }
    }

    private void GetTarget()
    {
        nextTarget += (flip ? -1 : 1) * angle;
    }
}
