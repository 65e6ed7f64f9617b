/*
 * Fires one bullet at the soul each time a countdown runs out, and does nothing while the entity
 * has the Busy meta. Start chooses fast mode when the latest act included ClippyHelp. Fast mode
 * fires its first shot at once, gives faster white bullets and uses shorter delays. End clears it.
 */
using Godot;
using System;

public partial class ClippyBehavior : SupportBulletBase
{
    readonly StringName busyTag = "Busy";
    readonly StringName atkAnim = "Attack";
    readonly StringName atkHappy = "AttackHappy";

    [Export] PackedScene bulletBase;
    [Export] AudioStream launchSound;

    bool fast;
    float delay;

    public override void Start()
    {
        fast = entity.battleData.latestAct.Contains(Acts.IDs.ClippyHelp);

        entity.Modulate = Main.colorWhite;

        if (fast)
            delay = 0;
        else
            Rand();

        // Halving applies only to the first delay, so a non-fast start waits 20 to 45.
        delay /= 2;
    }

    /// <summary>
    /// In fast mode, 40 to 90 minus 10 to 40 gives 0 to 80. For example, 40 − 40 = 0.
    /// </summary>
    void Rand() => delay = GD.RandRange(40, 90) - (fast ? GD.RandRange(10, 40) : 0);

    public override void Behavior()
    {
        if (entity.HasMeta(busyTag)) return;

        if (delay > 0)
        {
            delay -= Main.deltaTime;
            return;
        }

        entity.anim.Play(fast ? atkHappy : atkAnim);

        MoveAhead newBullet = (MoveAhead)BattleDR.NewBullet(bulletBase, entity.GlobalPosition + new Vector2(-20, -20));

        // The speed multiplier is 1.75 in fast mode and 1.1 otherwise.
        newBullet.speed = newBullet.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition) * (fast ? 1.75f : 1.1f);
        newBullet.Modulate = fast ? Main.colorWhite : Main.colorCyan;
        newBullet.type = IBullet.Type.Normal;
        newBullet.LookAt(BattleDR.current.soul.GlobalPosition);
        // 110 degrees are added after facing the soul.
        newBullet.RotationDegrees += 110;

        Audio.PlaySound(launchSound);

        Rand();
    }

    public override void End() => fast = false;
}
