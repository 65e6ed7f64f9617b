/*
 * Hides, moves or removes a target node when save-file flag rules or a required capture are not
 * met. _EnterTree checks both conditions once. With continuous set, _Process keeps rechecking only
 * the flags and calls Disable at most once. Disable applies the action chosen by type to
 * targetNode, which defaults to this node.
 */
using Godot;

public partial class CanSpawn : Node2D
{
    public enum Type { Delete, Disable, MoveOffscreen, MoveToPoint, Invisible }
    [Export] private Type type;
    [Export] private Godot.Collections.Array<SaveFile.Flags> needs;
    [Export] private Godot.Collections.Array<SaveFile.Flags> limit;
    [Export] private Entity.IDs needCapture = Entity.IDs.None;
    [Export] private bool continuous;
    [Export] private bool instant;
    [Export] private Node2D point;
    [Export] private Node2D targetNode;

    public override void _EnterTree()
    {
        if (targetNode == null) targetNode = this;
        if (!SaveFile.CanDo(this.needs, this.limit) || (this.needCapture != Entity.IDs.None && !SaveFile.current.apprehended.Contains(this.needCapture)))
        {
            // Without instant, Disable is queued with CallDeferred instead of running inside
            // _EnterTree.
            if (instant) Disable();
            else CallDeferred(MethodName.Disable);
        }
    }

    public override void _Process(double delta)
    {
        if (continuous && !SaveFile.CanDo(this.needs, this.limit))
        {
            Disable();
            // Clearing the flag stops Disable from repeating on later frames.
            continuous = false;
        }
    }

    public void Disable()
    {
        switch (type)
        {
            case Type.Delete:
                {
                    targetNode.QueueFree();
                    break;
                }
            case Type.Disable:
                {
                    Main.SetActive(targetNode, false);
                    break;
                }
            case Type.MoveOffscreen:
                {
                    // Places the node at (99999, 99999).
                    targetNode.GlobalPosition = Vector2.One * 99999f;
                    break;
                }
            case Type.MoveToPoint:
                {
                    // Without point, this uses targetNode's first child, which must exist and be a
                    // Node2D.
                    targetNode.GlobalPosition = point != null ? point.GlobalPosition : targetNode.GetChild<Node2D>(0).GlobalPosition;
                    break;
                }
            case Type.Invisible:
                {
                    targetNode.Visible = false;
                    break;
                }
        }
    }
}
