/*
 * Moves the entity beside the board, then fires bat bullets at the soul on a random timer. Shots
 * wait until the entry move finishes and SetUp has run.
 */
using Godot;

public partial class PinstripeBats : Node
{
    [Export] private PackedScene batPrefab;
    [Export] private AudioStream shootSound;
    private readonly StringName[] anims = ["CapePrepare", "CapeOpen"];
    private float cd = 0;
    /// <summary>
    /// The entity's target spot, relative to the board.
    /// </summary>
    private readonly Vector2 pos = new(120, 30);
    /// <summary>
    /// Spawn offset of each bat from the entity.
    /// </summary>
    private readonly Vector2 bpos = new(-20, -30);
    private Entity entity;
    private Coroutine busy;


    public override void _Ready()
    {
        entity = BattleDR.current.activeBoard.caller.entity;
        entity.Modulate = Main.colorWhite;
        entity.doTrail = true;
        entity.anim.Play(anims[0]);
        Audio.PlaySound("motor_swing_down.wav");
        busy = Coroutine.Start(Common.Move(entity, BattleDR.current.activeBoard.GlobalPosition + pos, 30, false,
        BattleDR.current.activeBoard.GlobalPosition + pos + Vector2.Left * 50));
        // The countdown only starts once the entry move ends.
        busy.onEnd += SetUp;
    }

    private void SetUp()
    {
        cd = 30;
        entity.ShakeAnimChange(anims[1], 10, 2, "snd_swing.wav");
        entity.doTrail = false;
    }

    private void Shoot()
    {
        Audio.PlaySound(shootSound).Bus = Audio.reverbBus;
        var bat = (MoveAhead)BattleDR.NewBullet(batPrefab, entity.GlobalPosition + bpos);
        bat.speed = bat.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition +
        55 * Common.SinOverTime(.6f) * Vector2.Up) * .5f;
        bat.acceleration = Vector2.Left * .05f;
        cd = GD.RandRange(27, 45);
    }

    public override void _Process(double delta)
    {
        // Skips shooting while the entry move is still running.
        if (!(busy?.done == false))
        {
            if (cd > 0)
            {
                cd -= Main.deltaTime;
            }
            else
            {
                Shoot();
            }
        }
    }
}
