/*
 * Runs a ball attack: a coroutine drops a ball from above the caller entity to a hit point, then
 * launches it either along an arc toward the board (spiked) or straight at the soul (pink).
 * Launched balls are tracked in a list that _Process prunes. _Process also restarts the spawn
 * coroutine once it finishes and the board timer is above 30. Pink balls can be shot to deflect
 * them.
 */
using System;
using System.Collections.Generic;
using Godot;

public partial class BunBunHits : Node {

	public class BulletData {
		public Coroutine routine;
		public MoveAhead bullet;
		public bool arc;
	}

	[Export] private PackedScene regularBall;
	[Export] private PackedScene spikeBall;
	[Export] private AudioStream chargeSound;
	[Export] private AudioStream hitSound;
	[Export] private AudioStream fallSound;
	private readonly StringName chargeAnimH = "BatH1";
	private readonly StringName hitAnimH = "BatH2";
	private readonly StringName chargeAnimV = "BatV1";
	private readonly StringName hitAnimV = "BatV2";
	private readonly Vector2 startPoint = new Vector2(-30,-200);
	private readonly Vector2 hitPoint = new Vector2(-30,-20);
	private Entity entity;
	private List<BulletData> bullets = new();
	private bool spikedOnce;
	private bool hard;
	private float cd;
	private byte state = 0;
	private Coroutine ballDown;

	public override void _EnterTree() {
		entity = BattleDR.current.activeBoard.caller.entity;
		entity.Modulate = Main.colorWhite;
		// Hard mode starts at half battle progress. It shortens the drop from 30 to 20 and each
		// wait by 10.
		hard = entity.battleData.GetProgress() >= 0.5f;
		ballDown = Coroutine.Start(SpawnNew(),this);
	}

	private System.Collections.IEnumerator SpawnNew() {
		Audio.PlaySound(chargeSound);
		// The integer range gives 0 or 1, so spiked and pink balls are about equally likely.
		bool horizontal = GD.RandRange(0,1)==0;
		entity.anim.Play(horizontal ? chargeAnimH : chargeAnimV);
		entity.Shake();
		var ball = (MoveAhead)BattleDR.NewBullet(horizontal ? spikeBall : regularBall, entity.GlobalPosition + startPoint);
		if (!horizontal) {
			ball.type = IBullet.Type.Pink;
			ball.Modulate = Main.instance.partyColors[1];
			// Only pink balls subscribe, so only they reach BallHit.
			ball.OnShot += BallHit;
		}
		ball.lifeTime = 150;
		ball.rotation = -5;
		Audio.PlaySound(fallSound);
		yield return Common.Move(ball, entity.GlobalPosition + hitPoint, hard ? 20 : 30);
		entity.shake = 5;
		entity.anim.Play(horizontal ? hitAnimH : hitAnimV);
		Audio.PlaySound(hitSound, 1 , 0.9f)!.Bus = Audio.reverbBus;
		var bulletData = new BulletData {bullet = ball};
		if (horizontal) {
			ball.rotation = 10;
			bulletData.arc = true;
			bulletData.routine = Coroutine.Start(Common.Arc(ball,ball.GlobalPosition, GD.RandRange(80,170), BattleDR.current.activeBoard.GlobalPosition + new Vector2(GD.RandRange(-70,-10),50), GD.RandRange(60,120)),ball);
		}
		else {
			ball.rotation = 20;
			ball.speed = ball.GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition) * 6.5f;
		}
		bullets.Add(bulletData);
		if (horizontal) {
			spikedOnce = true;
		}
		// ballDown stays unfinished during this wait, which paces spawns: 30 to 50, or 20 to 40
		// when hard.
		yield return Coroutine.Wait(GD.RandRange(30,50)-(hard ? 10 : 0));
	}

	private void BallHit(Node hitBy, Node bullet) {
		for (int i = 0; i < bullets.Count; i++) {
			if (bullets[i].bullet == bullet) {
				// Straight balls have no routine, so the null check skips Stop for them.
				if (bullets[i].routine?.done == false) {
					Coroutine.Stop(bullets[i].routine);
				}
				// A deflected ball flies up and right, spins the other way and expires after 50.
				bullets[i].bullet.speed = new Vector2(1,-1)*5;
				bullets[i].bullet.rotation *= -1;
				bullets[i].bullet.lifeTime = 50;
			}
		}
	}

	public override void _Process(double delta) {
		// Walking backwards keeps RemoveAt from skipping the next entry.
		for (int i = bullets.Count-1; i >= 0; i--) {
			if (!IsInstanceValid(bullets[i].bullet)) {
				bullets.RemoveAt(i);
				continue;
			}
			// Only arc balls have a routine, so routine is never null here.
			if (bullets[i].arc && bullets[i].routine.done) {
				bullets[i].bullet.QueueFree();
				bullets.RemoveAt(i);
			}
		}
		if (ballDown?.done == true && BattleDR.current.activeBoard.timer > 30) {
			ballDown = Coroutine.Start(SpawnNew(),this);
		}
	}

	public override void _ExitTree() {
		// The flag makes the forced message happen at most once while tempFlags keeps it.
		if (spikedOnce && !BattleDR.current.tempFlags.Contains("SpikyMes")) {
			BattleDR.current.forceMes = 10;
			BattleDR.current.tempFlags.Add("SpikyMes");
		}
		entity.shake = 0;
	}
}
