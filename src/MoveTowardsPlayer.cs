/*
 * Moves a bullet in a straight line toward the soul. It aims on spawn, re-aims every frame while
 * startDelay counts down, and then keeps that direction.
 */
using Godot;

public partial class MoveTowardsPlayer : IBullet {
    [Export] private float homing, liveTime = -100f, startDelay, speed = 1f;
    public Vector2 dir;
    const float angleFix = -90f;

    public override void _Ready() {
        dir = GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition);
        LookAt(BattleDR.current.soul.GlobalPosition);
        RotationDegrees += angleFix;
    }

    public override void _Process(double delta) {
        if(startDelay > 0) {
            startDelay -= Main.deltaTime;
            _Ready();
        } else {
            // The default liveTime of -100 never expires; a positive value counts down and frees
            // the bullet once it reaches 0.
            if(liveTime > 0) {
                liveTime -= Main.deltaTime;
            } else if(liveTime > -50f) {
                QueueFree();
            }
            GlobalPosition += dir * speed * Main.deltaTime;
        }
    }
}
