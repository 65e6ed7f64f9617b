/*
 * Sets the linked node's ZIndex to sortIndex when the player entity enters this area; leaving
 * never restores it.
 */
using Godot;

[GlobalClass]
public partial class SortChanger : Area2D
{
    [Export] private Node2D linked;
    [Export] private int sortIndex;
    public override void _EnterTree()
    {
        BodyEntered += Change;
    }
    private void Change(Node other)
    {
        if (other != Player.entity) return;
        linked.ZIndex = sortIndex;
    }
}
