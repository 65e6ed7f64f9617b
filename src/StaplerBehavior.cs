/*
 * Fires staples on a cooldown cycle while the battle allows this entity's bullets and the board id
 * contains none of the exceptions. When cd runs out it resets to 80 and plays a sound and the
 * Shoot animation; once cd drops to 50, one staple is aimed at the soul, with doing keeping it to
 * one per cycle. Otherwise cd is zeroed so the next allowed frame starts fresh.
 */
using Godot;
using System;
using System.Linq;

public partial class StaplerBehavior : Godot.Node
{
	[Export] PackedScene staple;
	[Export] Entity entity;
	[Export] int[] exceptions;

	bool doing;
	float cd;
	const float defaultTime = 80;

	public override void _EnterTree()
	{
		if(BattleDR.current is null)
		{
			QueueFree();
			return;
		}
		entity = GetParent<Entity>();
	}

	public override void _Process(double delta)
	{
		if(entity.battleData.skipAttack)
		{
			// skipAttack turns this node's processing off.
			ProcessMode = ProcessModeEnum.Disabled;
		}
		else if(BattleDR.CanDoBullet(entity))
		{
			if( exceptions is null ||
				BattleDR.current.activeBoard.id == null ||
				!exceptions.Any(x => BattleDR.current.activeBoard.id.Contains( x )) )
			{
				if(cd > 0)
				{
					entity.Modulate = Main.colorWhite;
					cd -= Main.deltaTime;
					if(cd <= 50 && !doing)
					{
						doing = true;
						var m = (MoveAhead)BattleDR.NewBullet(in staple, entity.GlobalPosition + new Vector2(-20, -10));
						m.LookAt(BattleDR.current.soul.GlobalPosition);
						m.speed = m.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition) * 0.75f;
						m.RotationDegrees -= 90;
						Audio.PlaySound("snd_switchpull_n.wav", 1, 1.1f);
					}
				}
				else
				{
					cd = defaultTime;
					doing = false;
					Audio.PlaySound("snd_noise.wav", 1, 0.9f);
					entity.anim.Play("Shoot");
				}
			}
		}
		else
		{
			cd = 0;
		}
	}
}
