/*
 * Draws a fading afterimage trail behind a Sprite2D by keeping a fixed pool of hidden, top-level
 * copy sprites. _Ready picks the target and queues Update, which rebuilds the pool. Each time the
 * countdown in cd runs out, _Process copies the target's current look and global transform into
 * the next pool sprite in round-robin order. The copies are left where they were stamped, so
 * together they trail behind the moving target.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

public partial class TrailLite : Node2D
{
    [Export] public int trailAmt = 3;
    [Export] public int frameDelay = 2;
    [Export] public bool active = true;
    [Export] public bool useThisModulate = true;
    /// <summary>
    /// When left unset, _Ready falls back to the parent node if that parent is a Sprite2D.
    /// </summary>
    [Export] public Sprite2D target;

    List<Sprite2D> trail = new();
    int current;
    float cd;

    public override void _Ready()
    {
        if(target == null)
            if(GetParent() is Sprite2D s)
                target = s;

        // The pool is built through a deferred call, so it runs at idle time rather than inside
        // _Ready.
        CallDeferred(MethodName.Update);
    }

    /// <summary>
    /// Frees any existing pool sprites and creates trailAmt new ones, then restarts the round-robin
    /// index at the first slot.
    /// </summary>
    void Update()
    {
        for (int i = 0; i < trail.Count; i++)
        {
            if(IsInstanceValid(trail[i]))
                trail[i].QueueFree();
        }
        trail.Clear();

		for (int i = 0; i < trailAmt; i++)
		{
            Sprite2D newTrail = new()
            {
                Visible = false,
                TopLevel = true,
				ZIndex = 3000
            };
            AddChild(newTrail);
            trail.Add(newTrail);
        }
        current = 0;
    }

    public override void _Process(double delta)
    {
        // Hiding all copies here makes a deactivated or lost target clear its whole trail at once.
        if(!active || !IsInstanceValid(target))
        {
            for (int i = 0; i < trail.Count; i++)
            {
                if(IsInstanceValid(trail[i]))
                    trail[i].Visible = false;
            }

            return;
        }

        if (cd > 0)
        {
            cd -= Main.deltaTime;

            return;
        }

        trail[current].Visible = true;

        trail[current].Texture = target.Texture;
        trail[current].FlipH = target.FlipH;
        trail[current].FlipV = target.FlipV;
        trail[current].RegionEnabled = target.RegionEnabled;
        trail[current].RegionRect = target.RegionRect;
        trail[current].Frame = target.Frame;
        trail[current].Offset = target.Offset;
        trail[current].Hframes = target.Hframes;
        trail[current].Vframes = target.Vframes;
        trail[current].SelfModulate = Main.colorTransparent;

        // Copying the full global transform carries the target's position, rotation and scale onto
        // the copy.
        trail[current].GlobalTransform = target.GlobalTransform;

        if(useThisModulate)
            trail[current].Modulate = Modulate;

        // With trailAmt 3, the slots are filled in the order 0, 1, 2, 0, 1, and so on.
        current++;
        if (current >= trail.Count)
            current = 0;

        cd = frameDelay;
    }
}
