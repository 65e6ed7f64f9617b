/*
 * Draws vertically flipped reflections of registered entities, using a water shader material. A
 * single live instance is exposed through a static field, and entities are registered through
 * AddNew. Each frame, _Process drops entries whose entity is gone and creates each reflection
 * sprite on first use. It then copies the entity's texture, region and horizontal flip, and places
 * the reflection mirrored about the entity's position. A phase counter steps through the values 0
 * up to max at fixed intervals and drives a sine-based horizontal squash.
 */
using Godot;
using System.Collections.Generic;

public partial class WaterReflection : Node2D
{
    [Export] bool waterEffect = true;
    [Export] Material overrideMat;
    [Export] Color defaultChroma = new("#2b8bd4");

    /// <summary>
    /// Multiplying by this vector negates the Y component, which mirrors offsets downward.
    /// </summary>
    static readonly Vector2 vecFix = new(1, -1);
    static readonly Material mat = GD.Load<Material>("res://Materials/WaterReflection.tres");

    public class Parts
    {
        public Entity entity;
        public Sprite2D sprite;
    }
    /// <summary>
    /// Each entry pairs a registered entity with its reflection sprite, which starts null until
    /// _Process first creates it.
    /// </summary>
    List<Parts> parts = new();

    public static WaterReflection instance;
    int current;

    float time;
    const float distortTime = 10f, max = 4;

    public override void _EnterTree()
    {
        instance = this;
        Material = overrideMat != null
            ? overrideMat
            : mat;

        // The shader chroma is tinted by the current room's Modulate colour.
        Material.Set("shader_parameter/Chroma", defaultChroma * Room.current.Modulate);
    }

    /// <summary>
    /// Registering an entity twice is ignored, so each entity has at most one reflection.
    /// </summary>
    public void AddNew(Entity entity)
    {
        for (int i = 0; i < parts.Count; i++)
        {
            if(parts[i].entity == entity)
                return;
        }

        parts.Add(new()
        {
            entity = entity
        });
    }
    void Remove(int i)
    {
        parts[i].sprite?.QueueFree();
        parts.RemoveAt(i);
    }
    /// <summary>
    /// Every still-valid reflection sprite is moved to a distant position when this node leaves the
    /// tree.
    /// </summary>
    public override void _ExitTree()
    {
        var aVeryFarAwayPlace = Vector2.One * 999999;
        for (int i = 0; i < parts.Count; i++)
        {
            if(!IsInstanceValid(parts[i].sprite))
                continue;

            parts[i].sprite.GlobalPosition = aVeryFarAwayPlace;
        }
    }

    public override void _Process(double delta)
    {
        if(time < distortTime)
            time += Main.deltaTime;
        else
        {
            current = (int)Main.Repeat(current + 1, max);
            // Subtracting the interval, instead of resetting time to zero, keeps any overshoot for
            // the next period.
            time -= distortTime;
        }

        if(parts.Count > 0)
        {
            // Iterating backwards lets Remove call RemoveAt without skipping the next entry.
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                if(!IsInstanceValid(parts[i].entity))
                {
                    Remove(i);
                    continue;
                }

                if(parts[i].sprite == null)
                {
                    parts[i].sprite = new()
                    {
                        FlipV = true,
                        RegionEnabled = true,
                        Material = mat
                    };
                    AddChild(parts[i].sprite);
                }

                parts[i].sprite.Texture = parts[i].entity.sprite.Texture;
                parts[i].sprite.RegionRect = parts[i].entity.sprite.RegionRect;
                parts[i].sprite.FlipH = parts[i].entity.sprite.FlipH;

                parts[i].sprite.GlobalPosition = parts[i].entity.GlobalPosition 
                    + parts[i].entity.sprite.Offset * vecFix 
                    + parts[i].entity.sprite.Position * vecFix;

                if(waterEffect)
                    WaterEffect(i);
            }
        }
    }

    void WaterEffect(int i)
    {
        // Mathf.Lerp is unclamped, so a sine result between -1 and 1 gives a value between -0.1
        // and 0.1. The X scale therefore stays between 0.9 and 1.1. For example, with current 0
        // and X 0, sin(0) is 0 and the scale is 1.
        parts[i].sprite.Scale = new(1.0f - Mathf.Lerp(0.0f, 0.1f, Mathf.Sin(current + parts[i].sprite.GlobalPosition.X * 0.1f)), parts[i].sprite.Scale.Y);
    }
}
