using Godot;
using static Godot.Mathf;
using static Main;

public partial class MoveAhead : IBullet {
	VisibleOnScreenNotifier2D notifier;
	[Export] AudioStream spawnSound;
	[Export] public Vector2 speed, acceleration;
	[Export] public float rotation, rotationLookFix;
	[Export] public float lifeTime = -100, homing;

	[Export] public bool local, rotateTowards;
	bool sound;
	Vector2 ogSpd;

	public override void _Ready() {
		var nots = Common.FindChildOfType<VisibleOnScreenNotifier2D>(this);
		if (nots.Length>0)notifier = nots[0];
	}
	/// <summary>
	/// Deferred so speed is captured after any values set on the same frame the node enters the
	/// tree; homing keeps this original magnitude.
	/// </summary>
	public override void _EnterTree() => CallDeferred("SetSpd");
	private void SetSpd() => ogSpd = speed;

	public override void _Process(double delta) {
		base._Process(delta);
		// lifeTime ticks down toward -15; below zero the bullet fades, and once past -15 it frees
		// next frame. The default -100 skips both, so it never expires.
		if (lifeTime > -15) {
			lifeTime -= Main.deltaTime;

			if (lifeTime < 0) Modulate = Modulate.Lerp(Main.colorClear, Main.deltaTime*0.1f);
		} else if (lifeTime > -30)
			QueueFree();
		
		if (homing > 0)
			speed = speed.Lerp(GlobalPosition.DirectionTo(BattleDR.current.soul.GlobalPosition) * ogSpd.Length(),homing*deltaTime);
		else
			speed += acceleration*deltaTime;
		if (rotateTowards)
			LookAt(GlobalPosition + speed);

		if (!sound && spawnSound != null) {
			if (notifier==null) {
				Audio.PlaySound(spawnSound);
				sound = true;
			} else if (notifier.IsOnScreen()) {
				Audio.PlaySound(spawnSound);
				sound = true;
			}
		} else if (!(notifier?.IsOnScreen() ?? true)) sound = false;

		RotationDegrees += rotation;
		if (!local)
			GlobalPosition += speed * deltaTime;
		else
			Position += speed * deltaTime;
	}
}
