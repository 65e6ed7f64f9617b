/*
 * Draws a trail of max duplicates of a template bullet that follow this node's recent positions.
 * The physics step records a position every three units of delay, and _Process places the copies
 * on those positions from oldest to newest.
 */
using Godot;
using System.Collections.Generic;

public partial class ClippyBullets : Node2D
{
	
	[Export]
	IBullet bulletBase;
	[Export]
	int max = 5;
	[Export]
	bool doTransparency = true;
	List<Vector2> pos = new List<Vector2>();
	public List<IBullet> copies = new List<IBullet>();
	float delay = 0;

	// Called when the node enters the scene tree for the first time.
	public override void _Ready()
	{
		for(int i = 0; i < max; i++)
		{
			var bullet = (IBullet)bulletBase.Duplicate();
			AddChild(bullet);
			// Only the last copy stays opaque; with the highest ZIndex it sits on the newest
			// position.
			if(doTransparency && i < max - 1)
				bullet.Modulate = Main.colorTransparent;
			bullet.ZIndex = i;
			// Copies start parked far away, and these starting points fill the history until real
			// positions push them out.
			bullet.GlobalPosition = Vector2.One * 99999;
			pos.Add(bullet.GlobalPosition);
			Main.SetActive(bullet, true);
			copies.Add(bullet);
		}
	}

	public void ResetGraze()
	{
		for(int i = 0; i < copies.Count; i++)
		{
			if(IsInstanceValid(copies[i]))
				copies[i].grazed = false;
		}
	}

	public override void _PhysicsProcess(double delta)
	{
		if(delay > 0)
		{
			delay -= Main.physisDelta;
			return;
		}
		pos.Add(GlobalPosition);
		// The history holds at most max entries, dropping the oldest, so with max 5 copies[4]
		// always follows the latest position.
		if(pos.Count > max)
			pos.RemoveAt(0);
		delay = 3;
	}

	public override void _Process(double delta)
	{
		for(int i = 0; i < copies.Count && i < pos.Count; i++)
		{
			copies[i].GlobalPosition = pos[i];
		}
	}
}
