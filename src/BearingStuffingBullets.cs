/*
 * Bullets split in two when shot at 1 HP: each split carries size one lower until it reaches 0.
 */
using Godot;
using System.Collections.Generic;

public partial class BearingStuffingBullets : MoveAhead
{
	public BearingStuffing source;
	public int size = 3;
	public void Break(Node hitBy, Node thisBullet)
	{
		source.pool.RemoveAll(x => !IsInstanceValid(x));
		if (HP == 1)
		{
			size--;
			if (size > 0)
			{
				// Splits are deferred to run outside the hit callback.
				CallDeferred(MethodName.CreateSplits, GlobalPosition, size);
				QueueFree();
				source.pool.Remove(this);
			}
		}
	}

	void CreateSplits(Vector2 lastPos, int size)
	{
		for (int i = 0; i < 2; i++)
		{
			BearingStuffingBullets split = (BearingStuffingBullets)BattleDR.NewBullet(source.bulletBase, lastPos, source);
			split.homing = 0.015f;
			split.source = source;
			split.speed = (i == 0 ? Vector2.Up : Vector2.Down) * 0.75f;
			split.Scale = Scale * 0.65f;
			// Last-generation splits get 1 HP and no Break handler, so they never split again.
			if (size > 1)
			{
				source.pool.Add(split);
				split.OnShot += split.Break;
				split.size = size;
			}
			else split.HP = 1;
		}
	}
}
