/*
 * Moves a bullet each frame by speed times metaSpd and deltaTime, either globally or locally, with
 * acceleration or homing toward the battle soul, plus optional spin and facing. lifeTime drives a
 * fade-then-free sequence, and a spawn sound plays once the bullet is on screen.
 */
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
	/// <summary>
	/// Scales the speed the bullet travels at.
	/// </summary>
	[Export] public float metaSpd = 1;
	bool soundPlayed;
	Vector2 ogSpd;

	public override void _Ready() {
		var notifiers = Common.FindChildOfType<VisibleOnScreenNotifier2D>(this);
		if (notifiers.Length>0)notifier = notifiers[0];
	}
	/// <summary>
	/// Deferred, so ogSpd records speed as it stands later in the frame rather than at tree entry.
	/// </summary>
	public override void _EnterTree() => CallDeferred("SetSpd");
	private void SetSpd() => ogSpd = speed;

	/// <summary>
	/// Heading of speed in radians; setting it turns speed and keeps its length.
	/// </summary>
	public float angle { get => speed.Angle(); set => speed = Vector2.FromAngle(value) * speed.Length(); }
	public int index { get => ZIndex; set => ZIndex = value; }
	public Vector2 scale { get => Scale; set => Scale = value; }
	/// <summary>
	/// Starts the lifeTime fade-out after delay frames.
	/// </summary>
	public void Fade(float delay) => lifeTime = delay;
	public MoveAhead With(System.Action<MoveAhead> set) {
		set(this);
		return this;
	}

	public override void _Process(double delta) {
		base._Process(delta);
		// With the default -100 neither branch runs and the bullet never expires. After Fade(d),
		// lifeTime counts down, the bullet fades toward clear once it is below 0, and once it
		// reaches -15 or lower the next frame frees it.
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

		// Without a notifier the sound plays at once; otherwise it waits until on screen, and
		// going off screen clears soundPlayed so it can play again.
		if (!soundPlayed && spawnSound != null) {
			if (notifier==null) {
				Audio.PlaySound(spawnSound);
				soundPlayed = true;
			} else if (notifier.IsOnScreen()) {
				Audio.PlaySound(spawnSound);
				soundPlayed = true;
			}
		} else if (!(notifier?.IsOnScreen() ?? true)) soundPlayed = false;

		RotationDegrees += rotation;
		if (!local)
			GlobalPosition += speed * metaSpd * deltaTime;
		else
			Position += speed * metaSpd * deltaTime;
	}
}
