/*
 * Bends a Line2D toward a target node every frame, in the editor as well. With a pole and more
 * than two points, each point is placed through Common.Beizier, from the line's origin via the
 * pole's position to the target. Without a pole and with exactly two points, the end point snaps
 * to the target. Any other combination leaves the points as they are.
 */
using Godot;

[Tool]
public partial class DynamicLine : Line2D
{
    [Export] Node2D target;
    [Export] Node2D pole;

    public override void _Process(double delta)
    {
        if (Points.Length < 2 || target == null)
            return;
        if (pole != null)
        {
            if (Points.Length > 2)
            {
                for (int i = 0; i < Points.Length; i++)
                {
                    // Spreads the points evenly from 0 to 1: five points get 0, 0.25, 0.5, 0.75
                    // and 1.
                    float time = (float)i / (float)(Points.Length - 1);
                    SetPointPosition(i, Common.Beizier(Vector2.Zero, pole.Position, ToLocal(target.GlobalPosition), time));
                }
            }
        }
        else if (Points.Length == 2)
        {
            SetPointPosition(1, ToLocal(target.GlobalPosition));
        }
    }
}
