/*
 * A byte state machine drives five bat throws by the active board's caller entity. In state 0 it
 * waits out a cooldown and the warning node, then starts an arc coroutine for the bat. In state 1
 * the hitbox copies the bat's transform until that coroutine is done. In state 2 a random pause
 * follows, and then it either re-arms state 0 with a cooldown of 30 or ends the attack. The board
 * timer is held at infinity during the attack and set to 0 after the last throw.
 */
using Godot;

public partial class BunBunChain : Node
{
    [Export]
    private PackedScene warnPrefab;

    [Export]
    private AudioStream chargeSound, tossSound, grabSound;

    [Export]
    private IBullet hitbox;

    private readonly StringName chargeAnim = "BatV1";
    private readonly StringName tossAnim = "Toss";
    private readonly StringName grabAnim = "BatH1";
    private readonly Vector2 offset = new Vector2(-16, -16);

    private readonly Vector2 warnOffset = new Vector2(10, 0);

    private Entity entity;

    private byte state = 0;
    private byte times;
    private float cd = 0;

    private Node2D bat;
    private Node2D batHolder;
    private Coroutine toss;

    private Control warning;

    public override void _EnterTree()
    {
        // The caller's extras must hold the bat holder, the bat and an AnimationPlayer, at indices
        // 0, 1 and 2.
        entity = BattleDR.current.activeBoard.caller.entity;

        batHolder = (Node2D)entity.extras[0];
        bat = (Node2D)entity.extras[1];

        // 4096 is the highest z index Godot allows, so the entity draws above other canvas items.
        entity.ZIndex = 4096;

        ((AnimationPlayer)entity.extras[2]).Play("Biting");

        Audio.PlaySound(chargeSound);
        entity.anim.Play(chargeAnim);
        entity.Shake(50);
        entity.Modulate = Main.colorWhite;
        BattleDR.current.activeBoard.timer = Mathf.Inf;

        cd = 50;
        batHolder.GlobalPosition = entity.GlobalPosition + offset;

        // The warning is a 60 by 20 box, placed at first at the board's position.
        warning = CommonEvents.WarningSize(warnPrefab, this, BattleDR.current.activeBoard.GlobalPosition, new Vector2(60, 20));
    }

    public override void _Process(double delta)
    {
        if (GodotObject.IsInstanceValid(warning))
            warning.GlobalPosition = BattleDR.current.soul.GlobalPosition + warnOffset;

        switch (state)
        {
            case 0:
                if (cd > 0)
                {
                    cd -= Main.deltaTime;
                    return;
                }
                // No toss starts until the warning node has been freed, even after the cooldown
                // has run out.
                if (GodotObject.IsInstanceValid(warning))
                    return;

                entity.anim.Play(tossAnim);
                entity.Shake(5);

                bat.Position = Vector2.Zero;
                batHolder.Visible = true;
                Audio.PlaySound(tossSound, 1, 1.1f);
                bat.LookAt(BattleDR.current.soul.GlobalPosition);
                bat.RotationDegrees += 180;
                hitbox.grazed = false;

                // The arc receives the bat's position as its start and end, with the soul's
                // position pushed 200 units further along the line from bat to soul in between.
                Vector2 soulDir = bat.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition) * 200;

                toss = Coroutine.Start(Common.Arc(bat, bat.GlobalPosition, BattleDR.current.soul.GlobalPosition + soulDir, bat.GlobalPosition, 60), this);

                this.state = 1;

                break;
            case 1:
                if (toss.done)
                {
                    state = 2;
                    batHolder.Visible = false;
                    entity.anim.Play(grabAnim);
                    entity.Shake(5);
                    // The integer overload of RandRange gives a pause of 1 to 25, both ends
                    // included.
                    cd = GD.RandRange(1, 25);
                    // The hitbox is moved far off-screen between throws rather than disabled.
                    hitbox.GlobalPosition = Vector2.One * 99999;
                }
                else
                {
                    hitbox.GlobalTransform = bat.GlobalTransform;
                }
                break;
            case 2:
                if (cd > 0)
                {
                    cd -= Main.deltaTime;
                    return;
                }
                times++;

                // times reaches 5 after the fifth return, so exactly five tosses happen.
                if (times > 4)
                {
                    BattleDR.current.activeBoard.timer = 0;
                    // Disabling processing stops the state machine, so nothing runs after the
                    // board timer is zeroed.
                    ProcessMode = ProcessModeEnum.Disabled;
                }
                else
                {
                    state = 1;
                    Audio.PlaySound(chargeSound);
                    entity.anim.Play(chargeAnim);
                    state = 0;
                    entity.Shake(30, 0);
                    cd = 30;
                }
                break;
        }
    }

    public override void _ExitTree()
    {
        // The bat holder is hidden on exit, because it is only hidden by this code when a toss
        // completes.
        batHolder.Visible = false;
    }
}
