/*
 * Keeps the entity swaying 25 units either side of where it started and flips its sprite every 10
 * units of time. It also lobs gravity bullets at random intervals of 10 to 40. _ExitTree restores
 * the position and facing.
 */
using Godot;

public partial class SyrupHeal : Node {
	[Export] Node2D healBullet, hurtBullet;
	Entity entity;
	float cd, animcd;
	Vector2 pos;
	Vector2 offset = Vector2.Up * 25;
	bool flip;
	public override void _Ready() {
		entity = BattleDR.current.activeBoard.caller.entity;
		entity.anim.Play("Cook");
		pos = entity.GlobalPosition;
		entity.Modulate = Main.colorWhite;
	}
	public override void _Process(double delta) {
		entity.GlobalPosition = pos + Vector2.Right * Common.SinOverTime(0.1f) * 25;
		if (cd > 0) {
			cd -= Main.deltaTime;
		} else Shoot();
		if (animcd > 0) {
			animcd -= Main.deltaTime;
		} else {
			animcd = 10;
			flip = !flip;
			entity.FlipSprite(flip);
		}
	}
	void Shoot() {
		// Integer RandRange includes both ends, so one shot in three heals.
		bool heal = GD.RandRange(0, 2) == 0;
		BasicGravity proj = (BasicGravity)BattleDR.NewBullet(heal ? healBullet : hurtBullet, entity.GlobalPosition + offset);
		if (heal) {
			proj.Modulate = Main.colorGreen;
			proj.type = IBullet.Type.Green;
			proj.SetMeta("Heal", 10);
			// Destroy frees the node OnHit passes and disables it at once, since QueueFree waits
			// until the end of the frame.
			proj.OnHit += Destroy;
		}
		// Both components are negative, so every shot goes up and to the left.
		proj.direction = new Vector2(-Main.RandomRange(0.65f, 2.65f), -Main.RandomRange(0.5f, 2.5f));
		cd = GD.RandRange(10, 40);
	}
	void Destroy(Node other) {
		other.QueueFree();
		other.ProcessMode = ProcessModeEnum.Disabled;
	}
	public override void _ExitTree() {
		entity.GlobalPosition = pos;
		entity.FlipSprite(false);
	}
}
