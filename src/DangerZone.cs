/*
 * Tracks whether the player is inside this area, reachable through the static instance; while
 * inside, each frame resets the player's dangerZoneCD to 5 and fades the optional barriers in,
 * otherwise fades them out. Entering counts only while the player can take input.
 */
using Godot;

public partial class DangerZone : Area2D
{
    [Export]
    private Node2D visibleBarriers;
    public bool inside;

    public static DangerZone instance;
    public override void _EnterTree()
    {
        instance = this;

        BodyEntered += OnTriggerEnter;
        BodyExited += OnTriggerExit;

        if (visibleBarriers != null)
            visibleBarriers.Modulate = Main.colorClear;
    }
    public override void _Process(double delta)
    {
        if (inside)
        {
            Player.instance.dangerZoneCD = 5f;
            if (visibleBarriers != null)
                visibleBarriers.Modulate = visibleBarriers.Modulate.Lerp(Main.colorWhite, 0.1f);
        }
        else
        {
            if (visibleBarriers != null)
                visibleBarriers.Modulate = visibleBarriers.Modulate.Lerp(Main.colorClear, 0.1f);
        }
    }

    private void OnTriggerEnter(Node other)
    {
        if (other == Player.entity && Player.instance.canInput)
        {
            inside = true;
            Player.instance.UpdateDangerOverlay();
        }
    }
    private void OnTriggerExit(Node other)
    {
        if (other == Player.entity)
            inside = false;
    }
}
