/*
 * Runs an attack phase in which the entity circles a rotation point and, between cooldowns, claps
 * out three volleys of three electric bolts while a fountain sways and a pipe bobs. Breaking the
 * pipe stops the clapping, sets off an explosion, adds heat and sets the board timer to 100.
 */
using Godot;
using System.Collections;
using System.Collections.Generic;

public partial class TosterGeyser : Node
{
	[Export]
	Node2D fountain, pipe, rotPoint, stream;
	[Export]
	PackedScene elecBullet;
	[Export]
	AudioStream chargeSound, clapSound, startSound;
	Entity entity;
	bool hard;
	Vector2 offset = new Vector2(-36, -19);
	Coroutine busy;
	float cd = 30;
	float time;
	const float xvar = 65, yvar = 40;
	Vector2 pipePos;
	int zindex;
    public override void _Ready()
    {
        entity = BattleDR.current.activeBoard.caller.entity;
		// Hard mode starts at half battle progress; it shortens the charge, the volley gap and the
		// cooldown, and speeds up the bolts.
		hard = entity.battleData.GetProgress() >= 0.5f;
		((AnimationPlayer)entity.extras[5]).Play("Side");
		((Node2D)entity.extras[4]).Visible = true;
		BattleDR.current.activeBoard.timer = 1600;
		Audio.PlaySound(startSound);
		entity.Modulate = Main.colorWhite;
		zindex = entity.ZIndex;
		entity.ZIndex = 4096;
		((IBullet)pipe).OnDestroy += PipeBroken;
    }
    public override void _Process(double delta)
    {
		time += Main.deltaTime;
		// Once the pipe has been freed, nothing below runs, so movement and new claps stop.
		if(!IsInstanceValid(pipe)) return;
		fountain.Position = new Vector2(Common.SinOverVar(time, 0.8f, -60) * xvar, fountain.Position.Y);
		pipe.Position = new Vector2(pipe.Position.X, Common.SinOverVar(time, 1.6f, 0) * yvar);
		// Cached each frame so PipeBroken can place the explosion without reading the pipe itself.
		pipePos = pipe.GlobalPosition;
		if(!busy?.done == true) return;
		// The target circles rotPoint at radius 50, moving one degree per time unit, and the
		// entity eases toward it.
		entity.GlobalPosition = entity.GlobalPosition.Lerp(rotPoint.GlobalPosition + Vector2.Up.Rotated(Mathf.DegToRad(time)) * 50, Main.deltaTime * 0.1f);
		if(cd > 0)
		{
			cd -= Main.deltaTime;
			return;
		}
		busy = Coroutine.Start(DoClap(), this);
    }
	IEnumerator DoClap()
	{
		Audio.PlaySound(chargeSound);
		entity.ShakeAnimChange("Charge", hard ? 20 : 30);
		while(entity.shake > 0) yield return null;
		Audio.PlaySound(clapSound, 1, 1.1f);
		entity.ShakeAnimChange("Clap", 10);
		// Each volley fires three bolts 120 degrees apart from a random base angle that advances
		// 15 to 25 degrees per volley; a base of 10 gives 130, 250 and 370.
		for(int i = 0, rot = GD.RandRange(0, 360); i < 3; i++)
		{
			for(int a = 0; a < 3; a++)
			{
				var bolt = (MoveAhead)BattleDR.NewBullet(elecBullet, entity.GlobalPosition + offset);
				bolt.speed = Vector2.Up.Rotated(Mathf.DegToRad(rot + 120 * (a+1))) * (hard ? 1.25f : 1.1f);
				bolt.LookAt(bolt.GlobalPosition + bolt.speed);
				bolt.GlobalRotationDegrees += 90;
				bolt.Scale *= 1.25f;
				bolt.SetMeta(BattleDR.elecTag, true);
			}
			rot += GD.RandRange(15, 25);
			yield return Coroutine.Wait(hard ? 15 : 25);
		}
		entity.anim.Play("Idle");
		// The next cooldown is 30 to 70, or 20 to 60 when hard.
		cd = GD.RandRange(30, 70);
		if(hard) cd -= 10;
	}
	public override void _ExitTree()
	{
		((Node2D)entity.extras[4]).Visible = false;
		entity.ZIndex = zindex;
	}
	void PipeBroken(Node other)
	{
		var explosion = CommonEvents.BadExplosion(pipePos, 0.75f, GetParent(), 20, 2);
		explosion.ZIndex = 4096;
		explosion.ProcessMode = ProcessModeEnum.Always;
		explosion.MoveToFront();
		if(!busy?.done == true)
		{
			Coroutine.Stop(busy);
		}
		BattleDR.current.activeBoard.timer = 100;
		Acts.AddHeat(entity.battleData, 20);
		entity.anim.Play("Hurt_2");
		ProcessMode = ProcessModeEnum.Pausable;
		fountain.ProcessMode = ProcessModeEnum.Pausable;
		Coroutine.Start(Common.Scale(stream, new Vector2(0, stream.Scale.Y), 30, true), this);
	}
}
