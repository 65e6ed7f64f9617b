/*
 * Runs one enemy's aimed-shot attack: after a countdown it drops a warning marker on the soul's
 * position, and once that marker is gone it fires a bullet at the marked spot from the arm's tip.
 * The pending list links each marker to its target, and the arm aims at the oldest marker, or at
 * the soul when none remain. While the recoil move runs, no new marker is placed. Flags "Harder"
 * and "Easier" on the entity change timing and bullet speeds, and are cleared on exit along with
 * the saved draw order.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class PinkPencellerAttack : Node2D
{
    [Export] private PackedScene bullet;
    [Export] private PackedScene warning;
    [Export] private AudioStream bulletSound;
    private float cd = 30;
    private Entity entity;
    private enum Type
    {
        Normal,
        Easier,
        Harder
    }
    private Type type;
    private Node2D arm;
    private Node2D point;
    private int zindex;
    private int homingShots;
    /// <summary>
    /// Each entry is [warning node, Vector2 target], stored as objects and cast back in _Process.
    /// </summary>
    private List<object[]> pendingShots = new();
    private int shotsFired;

    private Coroutine moving;

    public override void _Ready()
    {
        entity = BattleDR.current.activeBoard.caller.entity;
        if (entity.battleData.internalFlags.Contains("Harder"))
        {
            type = Type.Harder;
        }
        else if (entity.battleData.internalFlags.Contains("Easier"))
        {
            type = Type.Easier;
        }
        // Assumes extras holds the muzzle point at index 0 and the arm at index 1.
        arm = (Node2D)entity.extras[1];
        point = (Node2D)entity.extras[0];
        zindex = entity.ZIndex;
        // The original ZIndex is kept so _ExitTree can restore it.
        entity.ZIndex = 4096;
        arm.RotationDegrees = 0;
        entity.anim.Play("Aim");
        entity.Modulate = Main.colorWhite;
    }

    public override void _Process(double delta)
    {
        // Walks backward so RemoveAt does not skip the next entry.
        for (var i = pendingShots.Count -1; i >= 0; i--)
        {
            if (!IsInstanceValid((Node)pendingShots[i][0]))
            {
                Shoot((Vector2)pendingShots[i][1]);
                pendingShots.RemoveAt(i);
            }
        }
        if (pendingShots.Count > 0) arm.LookAt(((Control)pendingShots[0][0]).GlobalPosition);
        else arm.LookAt(BattleDR.current.soul.GlobalPosition);
        // Flips the arm by 180 degrees to face the target.
        arm.RotationDegrees += 180;
        // True when no recoil move exists or it has finished.
        if (!(moving?.done == false))
        {
            if (cd > 0)
            {
                cd -= Main.deltaTime;
            }
            else
            {
                var pos = BattleDR.current.soul.GlobalPosition;
                if (type == Type.Easier)
                {
                    // Easier offsets the target 15 to 35 units in a random direction.
                    pos += (Vector2.Up * GD.RandRange(15, 35))
                    .Rotated(Mathf.DegToRad(GD.RandRange(0, 360)));
                }
                var warn = warning.Instantiate<Control>();
                AddChild(warn);
                warn.GlobalPosition = pos;
                pendingShots.Add([warn, pos]);
                warn = warn.GetChild<Control>(0);
                // Halves the marker's first child and centres it on the target point.
                warn.Size /= 2;
                warn.Position = warn.Size * -.5f;
                cd = GD.RandRange(20, 40);
                if (type == Type.Easier) cd += 20;
            }
        }
    }

    private void Shoot(in Vector2 pos)
    {
        moving = Coroutine.Start(Common.Move(entity, entity.GlobalPosition, 20, false, entity.GlobalPosition + Vector2.Right * 15));
        Audio.PlaySound(bulletSound, 1f, .8f);
        var shot = (MoveAhead)BattleDR.NewBullet(bullet, point.GlobalPosition);
        shot.LookAt(pos);
        // Speed starts as the unit direction; acceleration is taken from it before any scaling
        // below.
        shot.speed = shot.GlobalPosition.DirectionTo(pos) * 1f;
        shot.acceleration = shot.speed * .035f;
        if (type == Type.Easier)
        {
            shot.acceleration = shot.speed * .025f;
            shot.speed *= .8f;
        }
        else if (type == Type.Harder)
        {
            // On Harder, shots 0, 2 and 4 home in (three at most); every other shot is faster
            // instead.
            if (shotsFired % 2 == 0 && homingShots < 3)
            {
                shot.homing = .015f;
                shot.acceleration = shot.speed * .015f;
                ++homingShots;
                shot.speed *= 1.15f;
            }
            else
            {
                shot.acceleration = shot.speed * .045f;
                shot.speed *= 1.5f;
            }
            shot.rotateTowards = true;
        }
        ++shotsFired;
    }

    public override void _ExitTree()
    {
        entity.battleData.internalFlags.Remove("Harder");
        entity.battleData.internalFlags.Remove("Easier");
        entity.ZIndex = zindex;
    }
}
