/*
 * Runs a four-state machine in _Process. A touch by the player's controlled body moves it out of
 * Waiting, and the entity then slides along X toward the target. On arrival it snaps back to its
 * start. If stopping is allowed, it can instead halt short of the player, pause, and slowly
 * backtrack. Waiting clears both counters every frame.
 */
using Godot;

[GlobalClass]
public partial class SnipperOWBehavior : Area2D
{
    [Export] private Entity entity;
    [Export] private Node2D target;
    [Export] private Control zone;
    [Export] private bool canStop;
    private State state;
    private AudioStreamPlayer sound;
    /// <summary>
    /// cd sums Trigger time and then counts down the Stop pause. stopcd sums only the time the
    /// player stands still, and moving does not clear it.
    /// </summary>
    private float cd, stopcd;
    public override void _EnterTree()
    {
        if (zone != null) zone.ClipContents = true;
        BodyEntered += Touched;
        entity.LookAt(Entity.Direction.West);
        entity.trigger.CollisionLayer = 8;
        entity.collider.Disabled = true;
    }
    public override void _Process(double delta)
    {
        switch (state)
        {
            default: return;
            case State.Waiting:
                cd = stopcd = 0;
                return;
            case State.Trigger:
                cd += Main.deltaTime;
                if (Player.instance.controlling.Velocity == Vector2.Zero) stopcd += Main.deltaTime;
                // Stopping needs a long chase, enough idle time, and the entity still short of the
                // player.
                if (canStop && cd > 30 && stopcd >= 5 && IsBeforePlayer())
                {
                    // Setting cd to 30 makes the pause last as long as the 30 units of chase
                    // required above.
                    cd = 30;
                    state = State.Stop;
                    if (IsInstanceValid(sound) && sound.Playing) sound.Stop();
                    entity.anim.Stop();
                }
                else if (MoveTo(target.GlobalPosition, 4))
                {
                    entity.GlobalPosition = entity.startPos;
                    state = State.Waiting;
                }
                return;
            case State.Stop:
                if (cd > 0) cd -= Main.deltaTime;
                else state = State.Backtrack;
                return;
            case State.Backtrack:
                if (MoveTo(entity.startPos, 0.65f)) state = State.Waiting;
                return;
        }
    }
    private bool IsBeforePlayer()
    {
        // A start left of the target means moving right, so this asks whether the entity is over
        // 30 px left of the player. For example, with the player at 100 and the entity at 60, 60 <
        // 70 is true.
        if (entity.startPos.X < target.GlobalPosition.X) return entity.GlobalPosition.X < Player.instance.controlling.GlobalPosition.X - 30;
        return entity.GlobalPosition.X > Player.instance.controlling.GlobalPosition.X + 30;
    }
    private bool MoveTo(in Vector2 point, in float spd = 2.5f)
    {
        // Only X changes. Speed scales down over the last 16 px, so at 8 px the step is halved,
        // and the 5 px arrival check keeps the approach finite.
        float factor = Mathf.Min(Mathf.Abs(entity.GlobalPosition.X - point.X), 16) / 16 * Main.deltaTime;
        if (point.X > entity.GlobalPosition.X) entity.GlobalPosition += Vector2.Right * spd * factor;
        else entity.GlobalPosition += Vector2.Left * spd * factor;

        return Mathf.Abs(entity.GlobalPosition.X - point.X) < 5;
    }
    private void Touched(Node other)
    {
        // Touches before the room's lifetime passes 30, or outside Waiting, are ignored.
        if (Room.current.lifeTime > 30 && other == Player.instance?.controlling && state is State.Waiting)
        {
            SaveFile.AddFlag(SaveFile.Flags.KanakoCommentOnScissors);
            state = State.Trigger;
            sound = Audio.PlaySound("snd_spearrise_ch1.wav");
            entity.anim.Play("Snip");
        }
    }

    private enum State
    {
        Waiting,
        Trigger,
        Stop,
        Backtrack
    }
}
