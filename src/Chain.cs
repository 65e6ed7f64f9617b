/*
 * Each frame spreads the chain links evenly between this node and target, after optionally
 * snapping onto matchPos.
 */
using Godot;

public partial class Chain : Node2D
{
    [Export]
    private Node2D[] chains;
    [Export]
    private Node2D matchPos;
    [Export]
    private Node2D target;
    public override void _EnterTree()
    {
        if (matchPos != null)
            CallDeferred("SetPos");
    }
    private void SetPos()
    {
        GlobalPosition = matchPos.GlobalPosition;
    }
    public override void _Process(double delta)
    {
        for (int i = 0; i < chains.Length; i++)
        {
            // Three links sit at 1/4, 1/2 and 3/4 of the way, never on either end.
            chains[i].GlobalPosition = GlobalPosition.Lerp(target.GlobalPosition, (float)(i + 1) / (chains.Length + 1));
        }
    }
}
