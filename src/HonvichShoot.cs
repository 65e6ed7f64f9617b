/*
 * Sets up an attack from the active board's caller when ready, then each frame after a start
 * countdown spawns yellow bullets at random intervals.
 */
using Godot;
using System;
using static Godot.Mathf;

public partial class HonvichShoot : Node2D
{
	[Export] private PackedScene bullet;

	[Export] private AudioStream sound;

	private float delay = 0;

	/// <summary>
	/// Must reach zero before the first bullet; it and delay both count down by Main.deltaTime.
	/// </summary>
	private float startCD = 40;
	
	public override void _Ready()
	{
		var entity = BattleDR.current.activeBoard.caller.entity;
		entity.Modulate = Main.colorWhite;
		entity.anim.Play("Point", -1, 1, false);
		Coroutine.Start(BattleDR.ActEffect(entity));
		if (BattleDR.current.turn == 0)
			BattleDR.DoDiag(103, BattleDR.current.activeBoard.caller);
		Coroutine.Start(BattleDR.current.SwitchSoulRotation(-90, true));
	}
	
	public override void _Process(double delta)
	{
		if (startCD > 0) 
		{
			startCD -= Main.deltaTime;
			return;
		}
		
		if (delay > 0) 
		{
			delay -= Main.deltaTime;
			return;
		}
		
		// The next bullet waits between 7 and 24 units.
		delay = GD.RandRange(7, 24);
		var b = BattleDR.NewBullet<MoveAhead>(bullet, new Vector2(200, GD.RandRange(-30, 30)), local: true);
		// Points left, tilted up to 5 degrees either way, at speed 1.75 to 2.25.
		b.speed = Vector2.Left.Rotated(DegToRad((float)GD.RandRange(-5.0, 5.0))) * (float)GD.RandRange(1.75, 2.25);
		b.type = IBullet.Type.Yellow;
		b.Modulate = Main.colorYellow;
		b.RotationDegrees = -90;
		
		Audio.PlaySound(sound);
	}
}
