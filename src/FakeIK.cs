/*
 * Lays out a chain of nodes every frame, in the editor as well, between this node and the last
 * part, which anchors the far end. With a pole, positions come from Common.Beizier; without one,
 * from a straight Lerp.
 */
using Godot;

[Tool]
public partial class FakeIK : Node2D
{
    [Export] Node2D[] parts;
    [Export] Node2D pole;
    public override void _Process(double delta)
    {
        if (parts == null || parts.Length < 2)
            return;
        for (int i = 0; i < parts.Length; i++)
        {
            // With three parts, times are 0, 0.5 and 1. Without a pole, the first part sits on
            // this node and the middle part sits halfway to the last.
            float time = ((float)i / (float)(parts.Length - 1));
            if (pole != null)
                parts[i].GlobalPosition = Common.Beizier(GlobalPosition, pole.GlobalPosition, parts[parts.Length - 1].GlobalPosition, time);
            else
                parts[i].GlobalPosition = GlobalPosition.Lerp(parts[parts.Length - 1].GlobalPosition, time);
        }
    }
}
