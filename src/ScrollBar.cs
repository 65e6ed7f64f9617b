/*
 * Places the bar between the two arrows, in proportion to current against max.
 */
using Godot;

public partial class ScrollBar : Node2D
{
    [Export] private Sprite2D[] arrows;
    [Export] private Sprite2D bar;
    public int current = 0;
    public int max = 1;

    public override void _Process(double delta)
    {
        if (Visible)
        {
            Update();
        }
    }

    public void Update()
    {
        // With current 0 and max 1, the fraction is 1/2, the midpoint.
        bar.Position = new Vector2(0, Mathf.Lerp(arrows[0].Position.Y, arrows[1].Position.Y, (float)(current + 1) / (max + 1)));
    }
}
