/*
 * Each Do applies an animation, preferring the enum over animString, then sets facing by type.
 * Randomly picks a direction on a timer, Player faces the player, and Direction uses a fixed one.
 * None only animates. Finally it clears parent.current.
 */
using System;
using Godot;
using Godot.Collections;

[GlobalClass]
public partial class LookAround : IBehaviour
{
    public enum Type
    {
        None = -1,
        Direction,
        Player,
        Randomly,
    }

    [Export] Type type;
    [Export] public Entity.Animations anim = Entity.Animations.None;
    [Export] StringName animString;
    [Export] Entity.Direction direction;
    [Export] float time = 180;
    [Export] float variance = 30;
    float cooldown;

    public override void Do()
    {
        if(anim != Entity.Animations.None)
            parent.currentAnim = anim;
        else if (animString?.IsEmpty == false)
            parent.anim.Play(animString);

        switch (type)
        {
            case Type.Randomly:
                if(cooldown > 0)
                    cooldown -= Main.deltaTime;
                else
                {
                    parent.direction = (Entity.Direction)Main.RandomRange(0, 3);
                    // The next change waits time plus an offset from RandomRange(-variance,
                    // variance), counted down by Main.deltaTime on each Do.
                    cooldown = time + Main.RandomRange(-variance, variance);
                }
                break;
            case Type.Player:
                parent.LookAt(Player.entity.GlobalPosition);
                break;
            case Type.Direction:
                Entity.Direction last = parent.direction;
                parent.direction = direction;
                // UpdateAnim(true) runs only when the facing really changed, not on every Do.
                if(direction != last)
                    parent.UpdateAnim(true);
                break;
        }

        parent.current = null;
    }
}
