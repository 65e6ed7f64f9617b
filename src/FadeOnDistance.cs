/*
 * Each frame, fades the node from minColor far from the player to fullColor near it, and hides it
 * during an unfinished event when hideOnEvent is set.
 */
using Godot;

public partial class FadeOnDistance : Node2D
{
    [Export]
    private float dist = 50;

    [Export]
    private Color minColor = new Color(1, 1, 1, 0.2f);
    [Export]
    private Color fullColor = Main.colorWhite;

    [Export]
    private bool hideOnEvent = true;

    public override void _Process(double delta)
    {
        if (hideOnEvent)
        {
            if (Main.inEvent?.done == false)
            {
                if (Visible)
                {
                    Visible = false;
                }
                return;
            }
            if (!Visible)
            {
                Visible = true;
            }
        }

        float distance = GlobalPosition.DistanceTo(Player.entity.GlobalPosition);
        // With dist 50, a distance of 25 gives weight 0.5 (halfway); 50 or more clamps the weight
        // to 0, leaving minColor.
        Modulate = minColor.Lerp(fullColor, 1 - Mathf.Min(distance / dist, 1));
    }
}
