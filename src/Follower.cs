/*
 * Makes an entity trail the player. On entering the tree it joins the player's follower list and
 * the current room. Each frame it fades darker or back to white. Each physics tick it eases toward
 * a delayed point in the player's recorded positions, unless an event, a move, or player control
 * is active.
 */
using Godot;
using System;
using System.Runtime.CompilerServices;
using static Godot.TextServer;

public partial class Follower : Entity
{
	[Export] public int followIndex;
	[Export] public Area2D soulHitbox;
	Vector2 target;

    public override void _EnterTree()
    {
        base._EnterTree();
        
		CollisionLayer = 524288;
		CollisionMask = 524288;

		// Comparing with false skips the add when the player or its list is null, and avoids
		// adding the follower twice.
		if (Player.instance?.followers?.Contains(this) == false)
		{
			Player.instance.followers.Add(this);
		}

		Room.current?.entities.Add(this);
    }
    
    public override void _Process(double delta)
    {
        base._Process(delta);

		if (sprite != null)
		{
			if (Player.instance.controlling != this)
			{
				
				if (Player.instance.dangerZoneCD > 0) sprite.SelfModulate = sprite.SelfModulate.Lerp(Main.colorDark, Main.deltaTime * 0.2f);
				else sprite.SelfModulate = sprite.SelfModulate.Lerp(Main.colorWhite, Main.deltaTime * 0.2f);
			}
		}
		else TryUpdateComponents(true);

	}
	
	public override void _PhysicsProcess(double delta)
	{
        base._PhysicsProcess(delta);

		if (Main.inEvent != null || Player.instance.splitEntity == this || Player.instance.baseEntity == this || moving != null)
			return;

		DoMovement();
    }

	public void DoMovement(bool force = false)
	{
		// The index starts at one and drops by one while a split entity exists.
		int index = followIndex + 1;
		if (Player.instance.splitEntity != null) index--;

        if (Player.instance.slide == null || GlobalPosition.Y > Player.entity.GlobalPosition.Y)
		{
			if (!Player.instance.waitForMove || force)
			{
				// Each index step reads followDelay samples further back: with followIndex 1 and
				// followDelay 10 this reads pos[80].
				target = Player.instance.pos[100 - (int)Player.instance.followDelay * index];
				
                // Within one unit of the target, it switches to idle.
                if (GlobalPosition.DistanceSquaredTo(target) > 1)
				{
                    LookAt(target, false, in Player.instance.diagonal);
                    GlobalPosition = GlobalPosition.Lerp(target, Main.physisDelta * 0.2f);

					currentAnim = animMod == AnimMods.DW && Player.instance.doRunAnim ? Animations.Run : Animations.Walk;
                }
                else
                    currentAnim = Animations.Idle;
            }
			else if (Main.inEvent == null) currentAnim = Animations.Idle;
		}
		else
		{
			currentAnim = Animations.Slide;
			// During a slide, followers at or above the player's Y gather 16 units per index above
			// the player.
			GlobalPosition = GlobalPosition.Lerp(Player.entity.GlobalPosition + Vector2.Up * 16 * index, Main.physisDelta * 0.1f);
		}
	}
}
