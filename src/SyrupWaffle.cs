/*
 * Hovers around its start point and, whenever a countdown runs out, runs a warning-then-attack
 * coroutine; the second attack sets the board's timer to zero.
 */
using Godot;
using System;
using System.Collections;
using System.Collections.Generic;

public partial class SyrupWaffle : Node2D
{
	[Export]
	AudioStream sound;
	[Export]
	AudioStream warnSound;
	[Export]
	AnimationPlayer anim;
	[Export]
	IBullet hitbox;
	Vector2 pos;
    Coroutine doing;
	float cd = 120;
	int times;

    public override void _Ready()
    {
        pos = GlobalPosition;
	    anim.Stop();
    }
	IEnumerator Action()
	{
		hitbox.grazed = false;
		for(int i = 0; i < 3; i++)
		{
			// Flashes alternate red, white, red across the three passes.
			Modulate = i % 2 == 0 ? Main.colorRed : Main.colorWhite;
			Audio.PlaySound(warnSound);
			yield return Coroutine.Wait(8);
		}
		Modulate = Main.colorWhite;
		Audio.PlaySound(sound, 1, 0.9f).Bus = Audio.reverbBus;
		anim.Play();
		yield return Coroutine.Wait(80);
		anim.Stop();
		cd = 120;
		times++;
		if(times >= 2)
		{
			BattleDR.current.activeBoard.timer = 0;
		}
	}
    public override void _Process(double delta)
    {
		// While an attack coroutine runs, hovering and the countdown pause; before the first
		// attack doing is null, so this check is false.
		if(!doing?.done == true) return;
        GlobalPosition = GlobalPosition.Lerp(pos + new Vector2(Common.SinOverTime(0.1f, 0) * 37, Common.SinOverTime(0.3f, 15) * 30 + 20), Main.deltaTime * 0.05f);
		if(cd > 0)
		{
			cd -= Main.deltaTime;
		}
		else
		{
			doing = Coroutine.Start(Action());
		}
    }
}
