/*
 * While the entity the player controls is inside this area, eases the camera's manual offset
 * toward offset; otherwise, with returnOnExit set, eases it back toward the room's camOffset;
 * nothing moves during an event.
 */
using Godot;

public partial class CamOffset : Area2D
{
    [Export] Vector2 offset;
    [Export] bool returnOnExit = true;
    [Export] float step = 0.01f;
    Entity inside;
    public override void _Ready()
    {
        BodyEntered += Enter;
        BodyExited += Exit;
    }
    public override void _Process(double delta)
    {
        if (Main.inEvent == null)
        {
            if (inside == Player.instance.controlling)
            {
                // With step 0.01 and a Main.deltaTime of 1, each frame closes 1% of the remaining
                // gap.
                CameraController.instance.manualOffset = CameraController.instance
                    .manualOffset.Lerp(offset, step * Main.deltaTime);
            }
            else
            {
                if (returnOnExit)
                {
                    CameraController.instance.manualOffset = CameraController.instance
                        .manualOffset.Lerp(Room.current.camOffset, step * Main.deltaTime);
                }
            }
        }
    }
    void Enter(Node other)
    {
        // Only the controlled entity is tracked, so other bodies never change inside.
        if (other == Player.instance?.controlling)
        {
            inside = Player.instance.controlling;
        }
    }
    void Exit(Node other)
    {
        if (other == Player.instance?.controlling)
        {
            inside = null;
        }
    }
}
