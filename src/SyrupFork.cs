/*
 * Drives a four-stage attack from _Process, with state as the stage and cd as a shared timer in
 * Main.deltaTime units. The entity curves to syrupPos over 30 units and charges for 40, then
 * throws the fork at a point near the soul over tossTime. Once the impact's camera shake ends, the
 * fork fires three-bullet volleys every tossTime, each volley turned 25 degrees further than the
 * last.
 */
using Godot;

public partial class SyrupFork : Node {
	[Export] Node2D fork, syrupPos, forkPos;
	[Export] PackedScene elecBullet;
	[Export] AudioStream chargeSound, tossSound, jumpSound, hitSound;
	Entity entity;
	float cd, rotate;
	const float tossTime = 20;
	byte state;
	Vector2 pos;
	public override void _Ready() {
		entity = BattleDR.current.activeBoard.caller.entity;
		pos = entity.GlobalPosition;
		Audio.PlaySound(jumpSound);
		entity.anim.Play("Fall");
		entity.Modulate = Main.colorWhite;
	}
	public override void _Process(double delta) {
		switch (state) {
			case 0:
				if (cd < 30) {
					cd += Main.deltaTime;
					entity.GlobalPosition = Common.Beizier(pos, 100, syrupPos.GlobalPosition, cd / 30);
				} else {
					state = 1;
					cd = 40;
					entity.shakeIntensity = 2;
					Audio.PlaySound(chargeSound);
					entity.anim.Play("Fork1");
				}
				break;
			case 1:
				if (cd > 0) {
					cd -= Main.deltaTime;
					entity.shake = 2;
				} else {
					state = 2;
					cd = tossTime;
					Audio.PlaySound(tossSound, 1, 1.1f);
					entity.anim.Play("Fork2");
					float xSize = BattleDR.current.activeBoard.boardSize.X / 2.1f;
					// Target X is the soul's X minus 5, kept near the middle of the board. For
					// example, a 210-wide board gives xSize 100, so a soul 150 right of centre
					// lands the fork 100 right of it.
					pos = new Vector2(Mathf.Clamp(BattleDR.current.soul.GlobalPosition.X - 5, BattleDR.current.activeBoard.GlobalPosition.X - xSize, BattleDR.current.activeBoard.GlobalPosition.X + xSize), BattleDR.current.activeBoard.GlobalPosition.Y + 10);
					// The throw starts 18 up and left of the entity, and state 2 lerps from this
					// point.
					syrupPos.GlobalPosition = entity.GlobalPosition + new Vector2(-18, -18);
					fork.GlobalPosition = syrupPos.GlobalPosition;
					fork.LookAt(pos);
					fork.RotationDegrees += 180;
				}
				break;
			case 2:
				if (cd > 0) {
					cd -= Main.deltaTime;
					fork.GlobalPosition = syrupPos.GlobalPosition.Lerp(pos, 1 - cd / tossTime);
				} else {
					fork.GlobalPosition = pos;
					CameraController.Shake(30, 3);
					Audio.PlaySound(hitSound);
					state = 3;
					// Zero makes the first volley fire as soon as the camera stops shaking.
					cd = 0;
				}
				break;
			case 3:
				if (CameraController.instance.shakeTime <= 0) {
					if (cd > 0) cd -= Main.deltaTime;
					else {
						for (int r = 0; r < 3; r++) {
							MoveAhead bullet = (MoveAhead)BattleDR.NewBullet(elecBullet, forkPos.GlobalPosition);
							// Bullets in a volley are 120 degrees apart. In volley 2 (rotate is
							// 2), the second bullet points 50 + 120 = 170 degrees from up.
							bullet.speed = Vector2.Up.Rotated(Mathf.DegToRad(25 * rotate + r * 120));
							bullet.acceleration = bullet.speed * 0.05f;
							bullet.LookAt(bullet.GlobalPosition + bullet.speed);
							bullet.RotationDegrees += 90;
							bullet.Scale *= 1.25f;
							bullet.SetMeta(BattleDR.elecTag, true);
						}
						cd = tossTime;
						rotate++;
					}
				}
				break;
		}
	}
}
