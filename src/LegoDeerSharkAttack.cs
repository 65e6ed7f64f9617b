/*
 * Runs a three-state loop on the caller entity's head. State 0 waits 50 units. Each lunge then
 * moves the head from its current spot to where the soul was when the lunge began. Next the head
 * eases back, and it lunges again. The head's hitbox is on for the whole attack and turns off on
 * exit, when the entity also returns to the battle.
 */
using Godot;

public partial class LegoDeerSharkAttack : Node
{
	[Export] private AudioStream extendSound;
	[Export] private AudioStream switchSound;

	private Entity entity;
	private Node2D head;

	private float state;
	private float cd;
	private float time;

	private Vector2 start;
	private Vector2 target;

	private int savedZIndex;

	private CollisionShape2D hitbox;
	private IBullet bullet;

	private readonly StringName bite1 = "SharkBite1";
	private readonly StringName bite2 = "SharkBite2";

	public override void _Ready()
	{
		entity = BattleDR.current.activeBoard.caller.entity;
		
		head = (Node2D)entity.extras[0];
		hitbox = (CollisionShape2D)entity.extras[2];

		// The bullet owning the hitbox is two levels above it.
		bullet = hitbox.GetParent().GetParent<IBullet>();

		Audio.PlaySound(switchSound);

		time = 50;

		savedZIndex = entity.ZIndex;
		entity.Modulate = Main.colorWhite;
		entity.ZIndex = 1000;
		entity.anim.Deterministic = false;
		
		entity.CallDeferred(Node.MethodName.Reparent, this);
		entity.anim.CallDeferred(AnimationPlayer.MethodName.Play, "Change");
		hitbox.SetDeferred(CollisionShape2D.PropertyName.Disabled, false);
	}
	
	public override void _Process(double delta)
	{
		// The state is compared as a float: 0 waits, 1 lunges, and 2 retracts.
		switch(state)
		{
			case 0:
			{
				if(cd < time)
				{
					cd += Main.deltaTime;
				}
				else
				{
					Extend();
				}
				break;
			}
			case 1:
			{
				if(cd < time)
				{
					cd += Main.deltaTime;
					head.GlobalPosition = start.Lerp(target,Mathf.SmoothStep(0, 1, cd / time));
				}
				else
				{
					state = 2;
					cd = 0;
					time = 30;
					
					entity.anim.Play(bite2);
					// Jumps past the animation's start so the new pose shows at once.
					entity.anim.Advance(99);
				}
				break;
			}
			case 2:
			{
				if(cd < time)
				{
					cd += Main.deltaTime;
					head.GlobalPosition =  target.Lerp(start,Mathf.SmoothStep(0, 1, cd / time));
				}
				else
				{
					// Resets the graze flag before each new lunge.
					bullet.grazed = false;
					Extend();
				}
				break;
			}
		}
	}

	private void Extend()
	{
		state = 1;
		Audio.PlaySound(extendSound);
		
		entity.anim.Play(bite1);
		entity.anim.Advance(99);

		// Captured once, so the head does not follow the soul during the lunge.
		target = BattleDR.current.soul.GlobalPosition;

		start = head.GlobalPosition;

		cd = 0;

		// Lunge time in units. The retract always takes 30.
		time = GD.RandRange(40,50);
	}

	public override void _ExitTree()
	{
		entity.Reparent(BattleDR.current, true);

		entity.ZIndex = savedZIndex;
		entity.anim.Deterministic = true;
		hitbox.SetDeferred(CollisionShape2D.PropertyName.Disabled, true);
	}
}
