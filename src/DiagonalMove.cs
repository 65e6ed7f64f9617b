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

    public override void _Ready()
    {
        BodyEntered += Enter;
        BodyExited += Exit;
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
