/*
 * Runs a battle attack in which the caller tosses a bat that grabs the bullet board and drags it
 * left, then the board bobs while debris bullets fly in from the right. The busy coroutine gates
 * _Process, so spawning and bobbing run only after Intro has stored boardStart, and they pause
 * while Release runs. Each shot on the pink hitbox costs the bat one of five hit points, and the
 * fifth hit starts Release.
 */
using Godot;
using System;
using System.Collections;
public partial class BunBunDrag : Node
{
	[Export] private CpuParticles2D parts;
	[Export] private IBullet hitbox;
	[Export] private PackedScene debrisPrefab;
	[Export] private PackedScene warning;
	[Export] private PackedScene spikyPrefab;
	[Export] private AudioStream chargeSound;
	[Export] private AudioStream tossSound;
	[Export] private AudioStream impactSound;
	[Export] private AudioStream releaseSound;
	Control board;
	Entity entity;
	float time;
	float hurtCD;
	float debrisCD;
	bool hard;
	int hp = 5;
	Coroutine busy;
	Node2D batHolder;
	Node2D bat;
	AnimationPlayer batAnim;
	readonly StringName batHurtAnim = "HoldingHurt";
	readonly StringName batGrabAnim = "Holding";
	readonly StringName batReleaseAnim = "Hurt";
	readonly StringName canSpike = "SpikeMes";
	public override void _EnterTree()
	{
		Audio.PlaySound(chargeSound);
		entity = BattleDR.current.activeBoard.caller.entity;
		entity.Shake(30, 1);
		entity.anim.Play("BatV1");
		entity.ZIndex = 4096;
		entity.Modulate = Main.colorWhite;
		board = DWMenu.instance.bulletBoard;
		hitbox.type = IBullet.Type.Pink;
		hitbox.OnShot += BatHit;
		// Spiky debris becomes possible once battle progress reaches one half.
		hard = entity.battleData.GetProgress() >= 0.5f;
		batHolder = (Node2D)entity.extras[0];
		bat = (Node2D)entity.extras[1];
		bat.GlobalPosition = entity.GlobalPosition + new Vector2(-16, -16);
		batAnim = (AnimationPlayer)entity.extras[2];
		bat.GlobalRotationDegrees = 0;
		busy = Coroutine.Start(Intro(), this);
	}
	IEnumerator Intro()
	{
		var warn = CommonEvents.WarningSize(warning, this, BattleDR.current.activeBoard.GlobalPosition + Vector2.Right * 20, 1);
		Coroutine.Start(Common.Move(entity, entity.GlobalPosition + Vector2.Right * 30, 10));

		// The toss starts only after the warning node has freed itself.
		while (GodotObject.IsInstanceValid(warn))
			yield return null;

		Audio.PlaySound(tossSound, 1, 1.1f);
		entity.anim.Play("Toss");
		entity.Shake(5, 1);
		Coroutine.Start(Common.Move(entity, entity.GlobalPosition + Vector2.Left * 20, 10));
		// Once parented to the board, the bat moves with the board as it is dragged and bobbed.
		bat.Reparent(board);
		yield return null;
		batHolder.Visible = true;
		batAnim.Play("Biting");
		yield return Common.Move(bat, BattleDR.current.activeBoard.GlobalPosition + Vector2.Right * 60, 10);
		Audio.PlaySound(impactSound);
		batAnim.Play(batGrabAnim);
		CameraController.Shake(20, 2);
		yield return Common.Move(board, board.GlobalPosition + Vector2.Left * 60, 30);
		entity.anim.Play("RunBattle");
		batHolder.GlobalPosition = entity.GlobalPosition + new Vector2(3, -20);
		parts.Emitting = true;
		// This is set last, so the boardStart.Value read in _Process only happens after the drag
		// has finished.
		boardStart = board.GlobalPosition;
	}
	void BatHit(Node hitBy, Node other)
	{
		CameraController.Shake(5);
		hurtCD = 20;
		batAnim.Play(batHurtAnim);
		hp--;
		if (hp <= 0)
		{
			busy = Coroutine.Start(Release());
		}
	}
	Vector2? boardStart;
	IEnumerator Release()
	{
		// The board timer is held at infinity during the exit move and set to zero only when the
		// move completes.
		BattleDR.current.activeBoard.timer = float.PositiveInfinity;
		batAnim.Play(batReleaseAnim);
		bat.Reparent(batHolder);
		parts.Emitting = false;
		CameraController.Shake(20, 2);
		Audio.PlaySound(releaseSound);
		yield return Common.Move(entity, entity.GlobalPosition + Vector2.Right * 200f, 50);
		BattleDR.current.activeBoard.timer = 0;
	}
	public override void _Process(double delta)
	{
		if (!(busy?.done ?? true))
			return;


		if (debrisCD > 0)
			debrisCD -= Main.deltaTime;
		else
		{
			// RandRange(0, 1) on ints returns 0 or 1, so spiky debris is a half chance when it is
			// allowed.
			var spiky = hard && BattleDR.current.tempFlags.Contains(canSpike) && GD.RandRange(0, 1) == 0;
			debrisCD = GD.RandRange(30, 90);
			var scene = spiky ? spikyPrefab : debrisPrefab;
			var debris = (MoveAhead)BattleDR.NewBullet(scene, BattleDR.current.activeBoard.GlobalPosition + new Vector2(250, GD.RandRange(-70, 70)));
			debris.rotation = -10;
			debris.Scale *= 0.8f;
			debris.speed = Vector2.Left * (float)GD.RandRange(1f, 1.5f);
		}
		time += Main.deltaTime;
		board.GlobalPosition = boardStart.Value + new Vector2(0, Common.SinOverVar(time, 2.5f) * 50);
		if (hurtCD > 0)
		{
			board.GlobalPosition += new Vector2(GD.RandRange(-1, 1), GD.RandRange(-1, 1));
		}
		// The hitbox copies the bat's transform each frame, so shots register where the bat is
		// drawn.
		hitbox.GlobalTransform = bat.GlobalTransform;
		if (hurtCD > 0)
		{
			hurtCD -= Main.deltaTime;

		}
		else if (hurtCD > -50)
		{
			batAnim.Play(batGrabAnim);
			// -100 marks the grab animation as restored, so this branch fires once after each hurt
			// countdown, and once on the first frame because hurtCD starts at 0.
			hurtCD = -100;
		}
	}
	public override void _ExitTree()
	{
		bat.Reparent(batHolder);
		batHolder.Visible = false;
	}
}
