/*
 * A mopper entity sways and lobs gravity bullets during the enemy phase, but only on boards whose
 * id is null or contains an allowed id. The first eligible frame saves its position, switches to
 * the walk animation and reads the "Mess" flag. When it stops being eligible, it goes back to that
 * position and to idle.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

public partial class MopperBehavior : Node
{
    /// <summary>
    /// Board ids this entity attacks on.
    /// </summary>
    private static readonly List<int> allowedIDs = new() { 0 };
    private Entity parent;
    [Export] private Node2D bullet;
    private bool angry;
    private float cd;

    /// <summary>
    /// Null means no attack is running; otherwise it is the sway centre and the position restored
    /// afterwards.
    /// </summary>
    private Vector2? startP;

    public override void _Ready()
    {
        parent = GetParent<Entity>();
    }

    public override void _Process(double delta)
    {
        if (BattleDR.current != null && parent.Visible)
        {
            if (BattleDR.current.state == BattleDR.State.DoEnemy &&
                IsInstanceValid(BattleDR.current.activeBoard) &&
                BattleDR.current.activeBoard.IsInsideTree())
                if (BattleDR.current.activeBoard.id == null ||
                    allowedIDs.Any(x => BattleDR.current.activeBoard.id.Contains(x)))
                {
                    if (!startP.HasValue)
                    {
                        startP = parent.GlobalPosition;
                        parent.currentAnim = Entity.Animations.Walk;
                        // Read once per attack, so a flag change mid-attack takes effect only on
                        // the next one.
                        angry = parent.battleData.internalFlags.Contains("Mess");
                    }

                    // Oscillates up to 20 units left and right of the saved position.
                    parent.GlobalPosition = startP.Value + Vector2.Right * Common.SinOverTime(0.25f) * 20;
                    parent.Modulate = Main.colorWhite;
                    if (cd <= 0)
                    {
                        BasicGravity b;
                        // Copies the exported bullet node; the copy's ProcessMode is then set to
                        // Inherit so it follows the board's processing.
                        BattleDR.current.activeBoard.AddChild(b = (BasicGravity)bullet.Duplicate());
                        b.GlobalPosition = parent.GlobalPosition;
                        b.direction = new Vector2(-Main.RandomRange(0.5f, 2.15f),
                            -Main.RandomRange(0.5f, 2.5f) - Mathf.InverseLerp(-30, 30, parent.Position.Y));
                        b.ProcessMode = ProcessModeEnum.Inherit;
                        // cd starts at 0, so the first bullet fires on the first eligible frame; a
                        // lone or angry mopper fires about twice as often.
                        cd = BattleDR.current.enemies.Count == 1 || angry
                            ? Main.RandomRange(15, 35)
                            : Main.RandomRange(40, 60);
                    }
                    else
                    {
                        cd -= Main.deltaTime;
                    }

                    return;
                }

            // Any failed condition ends the attack here.
            if (startP.HasValue)
            {
                parent.GlobalPosition = startP.Value;
                startP = null;
                parent.currentAnim = Entity.Animations.Idle;
            }
        }
    }
}
