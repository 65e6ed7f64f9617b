/*
 * Base for support attackers placed under an Entity; it registers in the entity's
 * supportBehaviors. Each frame, while bullets are allowed and no exception matches the board id,
 * it calls Start on activation, then Behavior whenever busy is not running. When the conditions
 * fail, it stops busy, calls End and goes inactive.
 */
using Godot;
using System;
using System.Collections;
using System.Linq;

public partial class SupportBulletBase : Godot.Node
{
	[Signal] public delegate void EndOfTurnEventHandler();

	public bool active;
	public Entity entity;
	public Coroutine busy;

	[Export] public int[] exceptions;
	[Export] public bool hasSupport;
	[Export] public bool ignoreActiveAttacker;

	public virtual void Behavior() { }
	public virtual void End() { }
	public virtual void Start() { }
	public virtual IEnumerator DoSupport()
	{
		yield break;
	}

	public override void _EnterTree()
	{
		if(BattleDR.current is null)
		{
			QueueFree();
			return;
		}
		entity = GetParent<Entity>();
		entity.supportBehaviors.Add(this);
	}

    public override void _Process(double delta)
	{
		if(BattleDR.CanDoBullet(entity, ignoreActiveAttacker))
		{
			if( exceptions is null ||
				BattleDR.current.activeBoard.id == null ||
				!exceptions.Any(x => BattleDR.current.activeBoard.id.Contains( x )) )
			{
				if(!active)
				{
					// Runs only on the frame active turns from false to true.
					Start();
				}
				active = true;
				if(busy?.done == false)
				{
					return;
				}
				entity.Modulate = Main.colorWhite;
				Behavior();
				return;
			}
		}
		if(active)
		{
			if(busy?.done == false)
			{
				Coroutine.Stop(busy, true);
			}
			busy = null;
			if(active)
			{
				End();
			}
		}
		active = false;
    }
}
