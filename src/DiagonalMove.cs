using Godot;

public partial class DiagonalMove : Area2D
{
    public enum DownDir
    {
        /// <summary>
        /// None is -1 so Left and Right keep the values 0 and 1.
        /// </summary>
        None = -1,
        Left = 0,
        Right = 1,
    }
    [Export]
    private DiagonalMove.DownDir downDir;

    /// <summary>
    /// Also serves as a mover: a sprite thrown from startPos to target at speed pixels a second,
    /// spinning spin degrees a frame; time is the flight in frames and counter the frames flown.
    /// </summary>
    public Vector2 target, startPos;
    public float speed, spin, counter;
    public float time => startPos.DistanceTo(target) / speed * 60;

    public override void _Ready()
    {
        BodyEntered += Enter;
        BodyExited += Exit;
    }
    /// <summary>
    /// Steps the flight once; the sprite grows to the given scale on the way, keeping its flip.
    /// </summary>
    public void Update(Sprite2D sprite, int scale)
    {
        counter += Main.deltaTime;
        float t = Mathf.Min(counter / time, 1);
        sprite.GlobalPosition = startPos.Lerp(target, t);
        sprite.RotationDegrees += spin * Main.deltaTime;
        sprite.Scale = sprite.Scale.Sign() * Mathf.Lerp(1, scale, t);
    }
    private void Enter(Node other)
    {
        if (other == Player.entity)
        {
            Player.instance.diagonal = downDir;
        }
    }
    private void Exit(Node other)
    {
        if (other == Player.entity)
        {
            // Exiting any zone clears the direction, even if the player is still overlapping
            // another zone.
            Player.instance.diagonal = DownDir.None;
        }
    }
}
