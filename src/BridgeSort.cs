/*
 * Flips a bridge between being walked over and passed under: when the player body enters the up
 * trigger, the bridge draws at upSort and only the down collider node processes; the down trigger
 * restores downSort and the up collider.
 */
using Godot;

public partial class BridgeSort : Node2D
{
    [Export]
    private Area2D triggerDown;
    [Export]
    private Area2D triggerUp;
    [Export]
    private int downSort;
    [Export]
    private int upSort = 50;
    [Export]
    private Node2D upCol;
    [Export]
    private Node2D downCol;

    public override void _Ready()
    {
        triggerDown.BodyEntered += Down;
        triggerUp.BodyEntered += Up;

        ZIndex = downSort;
        // Begins in the down state; upCol is not touched here, so it keeps its scene setting until
        // a trigger fires.
        downCol.ProcessMode = ProcessModeEnum.Disabled;
    }
    public void Up(Node other)
    {
        if (other == Player.entity)
        {
            ZIndex = upSort;
            upCol.ProcessMode = ProcessModeEnum.Disabled;
            downCol.ProcessMode = ProcessModeEnum.Inherit;
        }
    }
    public void Down(Node other)
    {
        if (other == Player.entity)
        {
            ZIndex = downSort;
            downCol.ProcessMode = ProcessModeEnum.Disabled;
            upCol.ProcessMode = ProcessModeEnum.Inherit;

        }
    }
}
