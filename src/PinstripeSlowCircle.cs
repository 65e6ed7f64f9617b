/*
 * Shows a warning first, and once it is gone, repeatedly spawns three bullets 120° apart from a
 * random base angle, together with an orange ring. Each frame, every live bullet turns and moves
 * along its facing, so the bullets curve outward and speed up with age.
 */
using System.Collections.Generic;
using Godot;

public partial class PinstripeSlowCircle : Node2D
{
    private List<MoveAhead> bullets = new List<MoveAhead>();
    [Export] private PackedScene bulletPrefab;
    [Export] private PackedScene warn;
    [Export] private PackedScene circle;
    private Control warning;
    private readonly StringName angleMeta = "Angle";
    private readonly Vector2 scale = new Vector2(0.8f, 1f);
    private float cd, rot, time;
    private bool hard;

    public override void _EnterTree()
    {
        rot = GD.RandRange(0, 360);
        AddChild(warning = warn.Instantiate<Control>());
        // Halves the warning's size and places it at this node's origin.
        warning.Size /= 2f;
        warning.Position = Vector2.Zero;
        hard = BattleDR.current.activeBoard.caller.GetProgress() >= 0.5f;
    }


    public override void _Process(double delta)
    {
        // Nothing happens until the warning node has been freed.
        if (IsInstanceValid(warning)) return;
        for (int i = bullets.Count - 1; i >= 0; i--)
        {
            if (!IsInstanceValid(bullets[i]))
            {
                bullets.RemoveAt(i);
                continue;
            }
            // For example, a bullet with aliveTime 40 in easy mode gets s = 0.5. s is clamped
            // between 0.35 and 1.5.
            float s = Mathf.Clamp(bullets[i].aliveTime / (hard ? 60 : 80), 0.35f, 1.5f);
            // Before 120 time units the turn rate scales with s. After that it is a fixed 0.35.
            if (bullets[i].aliveTime < 120)
                bullets[i].GlobalRotationDegrees += 1f * Main.deltaTime * s;
            else
                bullets[i].GlobalRotationDegrees += 0.35f * Main.deltaTime;
            bullets[i].speed = bullets[i].Transform.X * s * 0.75f;
        }
        if (cd > 0)
        {
            cd -= Main.deltaTime;
            return;
        }
        for (int i = 0; i < 3; i++)
        {
            MoveAhead bullet = (MoveAhead)BattleDR.NewBullet(bulletPrefab, Vector2.Zero, this, true);
            bullet.Scale = scale;
            bullet.GlobalRotationDegrees = rot + i * 120;
            bullet.SetMeta(angleMeta, bullet.GlobalRotationDegrees);
            bullets.Add(bullet);
        }
        IBullet ring = (IBullet)BattleDR.NewBullet(circle, Vector2.Zero, this, true);
        ring.SelfModulate = Main.colorOrange;
        ring.type = IBullet.Type.Orange;
        // Slows the ring's AnimationPlayer, its child at index 1, to 0.4 speed.
        ring.GetChild<AnimationPlayer>(1).SpeedScale = 0.4f;
        rot = GD.RandRange(0, 360);
        cd = hard ? 70f : 85f;
    }
}
